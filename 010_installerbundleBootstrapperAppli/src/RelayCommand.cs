using System;
using System.Windows.Input;

namespace installer_bundle.BootstrapperApplication
{
    /// <summary>
    /// A command whose sole purpose is to 
    /// relay its functionality to other
    /// objects
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }
        /// <summary>
        /// Creates a new command with conditional execution 
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this._execute = execute;
            this._canExecute = canExecute;
        }

        #endregion // Constructors
        #region ICommand Members

        /// <summary>
        /// CommandManager requery makes WPF re-check CanExecute on input and focus changes, so the
        /// command never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
        #endregion // ICommand Members
    }
}
