/*
 * Wraps a pair of delegates in ICommand so that view models can expose their methods as commands
 * for bindings.
 */
using System;
using System.Windows.Input;

namespace ServerConfigurator.Command
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        /// <summary>
        /// The event is forwarded to CommandManager.RequerySuggested, so WPF re-checks CanExecute
        /// on its own triggers rather than when the view model asks it to.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate supplied, the command is always enabled.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
