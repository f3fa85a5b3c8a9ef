/*
 * Contract for a log sink whose entries are exposed as a bindable observable collection.
 */
using System.Collections.ObjectModel;

namespace UnicViewInstaller;

public interface IConsoleLogger
{
    ObservableCollection<ConsoleOutputViewModel> Output { get; set; }
    void Log(string log);
}
