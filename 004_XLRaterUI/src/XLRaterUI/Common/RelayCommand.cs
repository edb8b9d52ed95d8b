/*
 * Wraps delegates as a WPF ICommand. Execute forwards the parameter to the required action, and
 * CanExecute returns true when no predicate was given. CanExecuteChanged handlers are attached to
 * CommandManager.RequerySuggested, so re-evaluation follows WPF's global requery.
 */
using System;
using System.Windows.Input;

namespace XLRaterUI.Common
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object p) => _canExecute == null || _canExecute(p);

        public void Execute(object p) => _execute(p);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
