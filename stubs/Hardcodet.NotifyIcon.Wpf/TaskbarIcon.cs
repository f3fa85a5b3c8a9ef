// Stand-in for the Hardcodet.NotifyIcon.Wpf package's TaskbarIcon, the Windows notification-area
// icon: it carries the context menu and the double-click event that MainWindow wires, and shows nothing.
using System;
using System.Windows;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => AddHandler(TrayMouseDoubleClickEvent, value);
            remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
        }

        public void Dispose()
        {
        }
    }
}
