/*
 * Base for view models that raise PropertyChanged; CallerMemberName fills in the calling
 * property's name, so setters can call OnPropertyChanged() with no argument.
 */
using System.ComponentModel;

using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace UnicViewInstaller
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
