/*
 * Wraps one console line as a bindable value. It raises a change notification only when the new
 * text differs from the old one under ordinal comparison, so setting the same text again does
 * nothing.
 */
using System;
namespace UnicViewInstaller
{
    public class ConsoleOutputViewModel : ViewModelBase
    {
        private string _value;
        public ConsoleOutputViewModel(string value)
        {
            Value = value;
        }

        public string Value
        {
            get => _value;
            set
            {
                if (string.Equals(_value, value, StringComparison.Ordinal))
                {
                    return;
                }


                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
    }
}
