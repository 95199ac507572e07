/*
 * Wraps two delegates as a WPF ICommand so a view model can bind a control to an execute action
 * and a can-execute check.
 */
using System;
using System.Windows.Input;
namespace FendeTor
{
    public class SimpleCommand : ICommand
    {
        private Func<object, bool> _canExecuteAction;
        private Action<object> _executeAction;
        
        /// <summary>
        /// Both delegates are invoked directly, so each must be non-null before Execute or
        /// CanExecute is called.
        /// </summary>
        public SimpleCommand(Action<object> executeAction, Func<object, bool> canExecuteAction)
        {
            _executeAction = executeAction;
            _canExecuteAction = canExecuteAction;
        }

        public void Execute(object parameter)
        {
            _executeAction(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecuteAction(parameter);
        }

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own triggers rather than this class raising the event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
