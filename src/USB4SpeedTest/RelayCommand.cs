/*
 * Adapts a delegate, and an optional predicate, to WPF's ICommand, casting the parameter to T on
 * each call. Without a predicate the command is always executable and CanExecuteChanged handlers
 * are not attached at all; with one, they are hooked to CommandManager.RequerySuggested, which
 * RaiseCanExecuteChanged triggers.
 */
using System;
using System.Windows.Input;

namespace USB4SpeedTest
{
    public class RelayCommand<T>: ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                if (_canExecute != null)
                    CommandManager.RequerySuggested += value;
            }
            remove
            {
                if (_canExecute != null)
                    CommandManager.RequerySuggested -= value;
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        public bool CanExecute(object parameter)
        {
            // A null parameter with a value-type T makes the cast throw.
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
