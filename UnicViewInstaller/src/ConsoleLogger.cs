/*
 * Collects log lines as view models in an observable collection, so a bound list updates whenever
 * Log appends one.
 */
using System.Collections.ObjectModel;

namespace UnicViewInstaller
{
    public class ConsoleLogger : IConsoleLogger
    {
        public void Log(string log)
        {
            Output.Add(new ConsoleOutputViewModel(log));
        }

        public ObservableCollection<ConsoleOutputViewModel> Output { get; set; } = new ObservableCollection<ConsoleOutputViewModel>();
    }
}
