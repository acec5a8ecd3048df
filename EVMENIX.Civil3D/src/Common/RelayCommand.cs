/*
 * Adapts a pair of delegates to WPF's ICommand so view models can bind buttons without a class per
 * command. Its enabled state is re-queried through WPF's CommandManager.
 */
using System;
using System.Windows.Input;

namespace EVMENIX.Civil3D.Common
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// A null execute delegate throws at construction; a null canExecute means the command is
        /// always enabled.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        /// <summary>
        /// Subscriptions go to CommandManager.RequerySuggested, so WPF decides when to re-query;
        /// this class has no way to raise the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
