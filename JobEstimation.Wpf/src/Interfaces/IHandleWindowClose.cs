using System;

namespace JobEstimation.Wpf.Interfaces
{
    /// <summary>
    /// Implemented by a view model that decides whether the main window may close; it answers
    /// through the callback, true to close.
    /// </summary>
    public interface IHandleWindowClose
    {
        void OnCloseRequested(Action<bool> closeCallback);
    }
}
