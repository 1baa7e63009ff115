/*
 * Adapts a Task-returning delegate to ICommand so a view can bind to it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FwUpdaterCore.Mvvm
{
    /// <summary>
    /// A command that runs an asynchronous action; it can always execute.
    /// </summary>
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Func<object, Task> _action;

        public AsyncDelegateCommand(Func<object, Task> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            // CanExecute never changes, so handlers are dropped and the event never fires.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Async void because ICommand.Execute returns void; awaiting the action makes its
        /// exceptions surface here instead of being lost.
        /// </summary>
        public async void Execute(object parameter)
        {
            await _action(parameter);
        }
    }
}
