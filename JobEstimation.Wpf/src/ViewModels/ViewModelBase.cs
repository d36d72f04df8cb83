using System.Windows.Threading;
using Prism.Mvvm;

namespace JobEstimation.Wpf.ViewModels
{
    /// <summary>
    /// Base of the view models: change notification, and the dispatcher of the thread that made
    /// the view model, through which background loads update bound collections.
    /// </summary>
    public abstract class ViewModelBase : BindableBase
    {
        protected Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
    }
}
