/*
 * Wraps a delegate as an ICommand for WPF bindings; it can always execute and carries a Text for
 * display.
 */
using System;
using System.Windows.Input;

namespace Common.Installer.Core.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public string Text { get; set; }

        public event EventHandler CanExecuteChanged
        {
            // The empty accessors drop handlers and never raise the event, since CanExecute never
            // changes.
            add { }
            remove { }
        }

        /// <summary>
        /// Adapts a parameterless action by ignoring the command parameter.
        /// </summary>
        public RelayCommand(Action execute) : this(parameter => execute())
        {
        }

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
