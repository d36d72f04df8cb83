// Stand-in for Prism for WPF with Unity: only the members this program calls.
// The dialog service shows a named view in a modal window and reports its IDialogResult.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel
    }

    public interface IDialogParameters
    {
        bool ContainsKey(string key);
        T GetValue<T>(string key);
    }

    public class DialogParameters : Dictionary<string, object>, IDialogParameters
    {
        public T GetValue<T>(string key) => TryGetValue(key, out var value) && value != null ? (T)value : default;
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result) : this(result, new DialogParameters()) { }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters;
        }

        public ButtonResult Result { get; }
        public IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        string Title { get; }
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
        event Action<IDialogResult> RequestClose;
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    internal class DialogService : IDialogService
    {
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var view = (FrameworkElement)UnityContainerExtension.Current.ResolveView(name);
            ViewModelLocator.Wire(view, false);
            // Prism requires the view's DataContext to implement IDialogAware and throws
            // otherwise; this stub falls back to casting the view itself.
            var aware = view.DataContext as IDialogAware ?? (IDialogAware)view;
            var window = new Window
            {
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                Owner = Application.Current?.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)) { Source = aware });

            IDialogResult result = null;
            Action<IDialogResult> onRequestClose = r => { result = r; window.Close(); };
            aware.RequestClose += onRequestClose;
            window.Closing += (s, e) =>
            {
                e.Cancel = !aware.CanCloseDialog();
                if (e.Cancel) result = null;
            };
            window.Closed += (s, e) =>
            {
                aware.RequestClose -= onRequestClose;
                // Closed by the window's X: no result was requested.
                callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
                // OnDialogClosed runs after the callback in this stub, whereas Prism calls
                // OnDialogClosed first and then invokes the callback with the result.
                aware.OnDialogClosed();
            };
            aware.OnDialogOpened(parameters ?? new DialogParameters());
            window.ShowDialog();
        }
    }
}
