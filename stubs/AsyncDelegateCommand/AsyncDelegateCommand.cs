// Stand-in for the maker's AsyncDelegateCommand assembly: an ICommand that runs an asynchronous
// delegate. Only the members that the program calls.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace WpfHelper
{
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Func<object, Task> _execute;

        public AsyncDelegateCommand(Func<object, Task> execute)
        {
            _execute = execute;
        }

        // Never raised: the command can always execute.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public async void Execute(object parameter)
        {
            await _execute(parameter);
        }
    }
}
