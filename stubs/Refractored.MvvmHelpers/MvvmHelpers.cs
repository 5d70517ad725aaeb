// Stand-in for Refractored.MvvmHelpers, the app maker's own package: the collection and command the pages use.
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmHelpers
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
    }
}

namespace MvvmHelpers.Commands
{
    public class AsyncCommand : ICommand
    {
        readonly Func<Task> execute;

        public AsyncCommand(Func<Task> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public async void Execute(object parameter) => await execute();
    }
}
