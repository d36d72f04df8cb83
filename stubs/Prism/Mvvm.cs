// Stand-in for Prism for WPF with Unity: only the members this program calls.
// BindableBase, the delegate commands and AddRange; no WPF types, so they run under Mono.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Prism.Commands
{
    // CanExecuteChanged is raised directly on the caller's thread (no CommandManager).
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null)
        {
            // Prism throws ArgumentNullException for a null executeMethod or canExecuteMethod;
            // this stub accepts a null executeMethod and fails only when Execute runs.
            _execute = executeMethod;
            _canExecute = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;
        public void Execute() => _execute();
        public bool CanExecute() => _canExecute == null || _canExecute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        void ICommand.Execute(object parameter) => Execute();
        bool ICommand.CanExecute(object parameter) => CanExecute();
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod = null)
        {
            // Prism's constructor throws InvalidCastException when T is a non-nullable value type;
            // this stub accepts any T and passes default for a missing parameter.
            _execute = executeMethod;
            _canExecute = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;
        public void Execute(T parameter) => _execute(parameter);
        public bool CanExecute(T parameter) => _canExecute == null || _canExecute(parameter);
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        // WPF may pass null (or nothing yet) before a CommandParameter binding resolves.
        void ICommand.Execute(object parameter) => Execute(parameter is T t ? t : default);
        bool ICommand.CanExecute(object parameter) => CanExecute(parameter is T t ? t : default);
    }
}

namespace System.Collections.ObjectModel
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items) collection.Add(item);
        }
    }
}
