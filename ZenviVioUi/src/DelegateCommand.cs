/*
 * Wraps a parameterless action as a WPF ICommand. The binding's parameter is ignored. Enablement
 * is re-queried whenever CommandManager.RequerySuggested fires.
 */
using System;
using System.Windows.Input;

namespace ZenviVioUi
{
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

		public void Execute(object parameter)
		{
			CommandAction();
		}

		public bool CanExecute(object parameter)
		{
			// A missing CanExecuteFunc means the command is always enabled.
			return CanExecuteFunc == null || CanExecuteFunc();
		}

		public event EventHandler CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
