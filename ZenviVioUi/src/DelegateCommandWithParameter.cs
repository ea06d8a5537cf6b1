/*
 * Works like DelegateCommand, except that the binding's CommandParameter is passed to both the
 * action and the enablement check. Enablement changes are announced through
 * CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace ZenviVioUi
{
    public class DelegateCommandWithParameter : ICommand
    {
        public Action<object> CommandAction { get; set; }
        public Func<object, bool> CanExecuteFunc { get; set; }

		public void Execute(object parameter)
		{
			CommandAction(parameter);
		}

		public bool CanExecute(object parameter)
		{
			// With no CanExecuteFunc set, the command is enabled for every parameter.
			return CanExecuteFunc == null || CanExecuteFunc(parameter);
		}

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

    }
}
