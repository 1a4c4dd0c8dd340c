/*
 * Wraps two delegates as a WPF ICommand: CanExecute and Execute hand the command parameter
 * straight to them, and CanExecuteChanged passes its subscriptions to
 * CommandManager.RequerySuggested, so WPF asks CanExecute again whenever it requeries commands.
 */
using System;
using System.Windows.Input;

namespace Zalvario.Common.WPF.ViewModelBase.Classes
{
    public class RelayCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        /// <summary>
        /// The predicate comes first and the action second. Neither is checked for null, so a null
        /// predicate throws on the first CanExecute call.
        /// </summary>
        public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
