/*
 * Code-behind for the main window. It shows a tray icon, binds to the supplied view model and runs
 * that view model's load command once the window has loaded. It hides the window rather than
 * closing it when the window is minimised or when the view model asks for the GUI to close.
 */
using System;
using System.Windows;
using Serilog;

using Wpf.Ui.Controls;

namespace UnicViewInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UiWindow
    {
        private MainWindowViewModel? _dataContext => DataContext as MainWindowViewModel;

        public MainWindow(object dataContext)
        {
            {
                InitializeComponent();
                var notifyIcon = FindResource("NotifyIcon") as Hardcodet.Wpf.TaskbarNotification.TaskbarIcon;
                // The tray icon resource is made visible here and disposed when the application
                // exits.
                notifyIcon!.Visibility = Visibility.Visible;
                Application.Current.Exit += (s, e) =>
                {
                    notifyIcon.Dispose();
                };
            }

            DataContext = dataContext;
            // dataContext must be a MainWindowViewModel; otherwise the cast yields null and this
            // line throws.
            _dataContext!.CloseGUIRequestedEvent += DataContextOnCloseGUIRequestedEvent;
            Loaded += (_, _) => _dataContext!.OnLoadedCommand.Execute(null);
        }

        private void DataContextOnCloseGUIRequestedEvent(object? sender, EventArgs e)
        {
            Log.Debug("OnCloseGUIRequestEvent triggered to HideGUI");
            HideGUI();
        }

        private void HideGUI()
        {
            // Dispatcher.Invoke applies the change on the window's UI thread, so hiding works even
            // when the close request is raised from another thread.
            Dispatcher.Invoke(() => Visibility = Visibility.Hidden);
        }

        private void ShowGUI(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Visible;
            this.Show();
            this.WindowState = WindowState.Normal;
        }

        private void CloseGUI(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                HideGUI();
            }
        }
    }
}
