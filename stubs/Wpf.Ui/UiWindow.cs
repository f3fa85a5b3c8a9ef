// Stand-in for the WPF-UI package's UiWindow: a plain WPF Window.
using System.Windows;

namespace Wpf.Ui.Controls
{
    public class UiWindow : Window
    {
    }
}
