/*
 * Starts the installer as a single-instance WPF app. It builds an Autofac container that also
 * carries the Serilog setup, takes a named mutex, hands Squirrel its install, uninstall and
 * every-run hooks, then shows the main window. The static Squirrel hooks reach the registry path
 * manager through a static field, so that field must be resolved before HandleEvents runs. A
 * self-update check runs once at startup and again every five minutes from a dispatcher timer, and
 * when Squirrel applies an update the app restarts into it. Unhandled exceptions are shown, logged
 * and flushed before being rethrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Extensions.Autofac.DependencyInjection;
using Squirrel;
using UnicViewIPCInterface;

namespace UnicViewInstaller
{
    public partial class App : Application
    {
        /// <summary>
        /// Built first in OnStartup; it supplies the view model and the registry path manager and
        /// holds the logging configuration.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// Static so it lives for the whole process; owning it is what turns a second launch away,
        /// and it is closed on Exit.
        /// </summary>
        private static Mutex _mutex;
        private DispatcherTimer _timer;

        /// <summary>
        /// Static because the static Squirrel install hook reaches it through
        /// RegisterPathToRegistry; it stays null until OnStartup resolves it.
        /// </summary>
        private static RegistryPathManager _registryPathManager;
        private IpcManager _ipcManager;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Built before any other step because the container also receives the Serilog
            // configuration.
            _container = ConfigureAndBuildIoCContainer();

            AppDomain.CurrentDomain.UnhandledException +=
                CurrentDomain_UnhandledException;

            Log.Information("Initializing UnicView Installer.");

            // initiallyOwned is true, so the first process both creates and owns the named mutex;
            // isNewInstance comes back false when another process already created it.
            _mutex = new Mutex(true, "UnicView Installer", out bool isNewInstance);

            // A second instance quits before touching Squirrel or creating any window.
            if (!isNewInstance)
            {
                Log.Warning("Another instance is already running. Shutting down the extra instance.");
                Shutdown();
                return;
            }

            // Hooked only once this process is known to have created the mutex.
            Exit += CloseMutexHandler;

            // Must come before HandleEvents, because the install hook calls
            // RegisterPathToRegistry, which reads this static field.
            _registryPathManager = _container.Resolve<RegistryPathManager>();

            // Squirrel calls the matching hook when the app is launched for install or uninstall,
            // and calls OnAppRun on every start.
            SquirrelAwareApp.HandleEvents(
                OnAppInstall,
                onAppUninstall: OnAppUninstall,
                onEveryRun: OnAppRun);

            // The returned task is not awaited, so the window opens while the update check runs;
            // errors are logged inside UpdateMyApp.
            UpdateMyApp();

            base.OnStartup(e);

            MainWindowViewModel viewModel = _container.Resolve<MainWindowViewModel>();
            MainWindow = new MainWindow(viewModel)
            {
                DataContext = viewModel
            };

            MainWindow.Show();

            // Repeats the self-update check every five minutes (0 h, 5 min, 0 s) for as long as
            // the app runs.
            _timer = new DispatcherTimer();
            _timer.Tick += TimerElapsed;
            _timer.Interval = new TimeSpan(0, 5, 0);
            _timer.Start();
        }

        private void CurrentDomain_UnhandledException(object sender,
            UnhandledExceptionEventArgs e)
        {
            MessageBox.Show("A FATAL Exception occurred. Please send the log file to the developer for analysis.", "FATAL ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            Log.Fatal((Exception)e.ExceptionObject, "Unhandled exception");
            // Flushed before the rethrow so the fatal entry is written out.
            Log.CloseAndFlush();
            throw (Exception)e.ExceptionObject;
        }

        private void TimerElapsed(object sender, EventArgs e)
        {
            UpdateMyApp();
        }

        /// <summary>
        /// Releases the named mutex on exit so a later launch can become the running instance.
        /// </summary>
        protected virtual void CloseMutexHandler(object sender, EventArgs e)
        {
            _mutex?.Close();
        }

        private static void OnAppInstall(SemanticVersion version, IAppTools tools)
        {
            Log.Information("Installing UnicView Installer.");

            // Creates a Start Menu shortcut only, named after the entry executable's file name.
            tools.CreateShortcutsForExecutable(Path.GetFileName(SquirrelRuntimeInfo.EntryExePath), ShortcutLocation.StartMenu, false);
            
            RegisterPathToRegistry();
        }

        private static void OnAppUninstall(SemanticVersion version, IAppTools tools)
        {
            Log.Information("Uninstalling UnicView Installer.");
            // Combining the flags removes shortcuts from all three locations in one call,
            // including locations the install hook never used.
            tools.RemoveShortcutForThisExe(ShortcutLocation.Desktop | ShortcutLocation.StartMenu | ShortcutLocation.Startup);
        }

        private static void OnAppRun(SemanticVersion version, IAppTools tools, bool firstRun)
        {
            tools.SetProcessAppUserModelId();
        }


        /// <summary>
        /// Asks Squirrel to download and apply any newer release from the update feed. A non-null
        /// result means an update was applied, so the app restarts into it. Any failure is only
        /// logged, so callers never receive an exception.
        /// </summary>
        private static async Task UpdateMyApp()
        {
            try
            {
                using var mgr = new UpdateManager("https://licensing.example/uvs-updater/versioning/unicviewinstaller/download/");
                var updateInfo = await mgr.UpdateApp();

                if (updateInfo != null)
                {
                    Log.Information("Restarting to apply self update.");
                    UpdateManager.RestartApp();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Failed to update UnicView Installer.");
            }
        }

        /// <summary>
        /// Stores the entry executable's path under the installer's own API identifier through the
        /// registry path manager; ApplicationViewModel.Open reads such paths back with GetPath.
        /// </summary>
        private static void RegisterPathToRegistry()
        {
            Log.Information("Registering path.");

            _registryPathManager.SetPath(DefaultApplicationApiIdentifiers.UnicViewInstaller, SquirrelRuntimeInfo.EntryExePath);
        }

        /// <summary>
        /// Registers the view model and the HTTP, download, IPC, registry and console-logger
        /// services per lifetime scope, plus one shared IHttpClientFactory. It then attaches the
        /// Serilog configuration and builds the container.
        /// </summary>
        public IContainer ConfigureAndBuildIoCContainer()
        {
            var builder = new ContainerBuilder();

            builder.RegisterType<MainWindowViewModel>().AsSelf()
                .InstancePerLifetimeScope();

            // The factory comes from a separate Microsoft DI service collection; SingleInstance
            // means that collection is built only once per container.
            builder.Register(_ =>
            {
                ServiceCollection services = new ServiceCollection();
                services.AddHttpClient();
                return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
            }).SingleInstance();

            builder.RegisterType<HttpRequester>().AsSelf()
                .InstancePerLifetimeScope();
            builder.RegisterType<DownloadService>().As<IDownloadService>()
               .InstancePerLifetimeScope();

            builder.RegisterType<IpcManager>().AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<RegistryPathManager>().AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<ConsoleLogger>().As<IConsoleLogger>()
               .InstancePerLifetimeScope();


            string logFilePath = GlobalDirectoryProvider.LogFilePath;
            OperatingSystem osInfo = Environment.OSVersion;
            // Reports the operating system's bitness, not the process's.
            string architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            // Every event carries the application, version, OS and architecture properties and
            // goes to both the local log file and an HTTP Logstash sink. The file never rolls by
            // time or size, and 1024*1024*1024 bytes sets its limit at 1 GiB.
            LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.WithProperty("applicationName", "UnicView Installer")
                .Enrich.WithProperty("applicationApiIdentifier", DefaultApplicationApiIdentifiers.UnicViewInstaller)
                .Enrich.WithProperty("applicationVersion", ApplicationVersionHelper.GetVersionString())
                .Enrich.WithProperty("operatingSystemInfo", osInfo.VersionString)
                .Enrich.WithProperty("processorArchitecture", architecture)
                .WriteTo.File(logFilePath, retainedFileCountLimit: 31, rollingInterval: RollingInterval.Infinite, rollOnFileSizeLimit: false, fileSizeLimitBytes: 1024 * 1024 * 1024, shared: false)
                .WriteTo.LogstashHttp("https://licensing.example/uvs-logger-api/")
                .Enrich.FromLogContext()
                .Enrich.WithMachineName()
                .Enrich.WithProcessId()
                .Enrich.WithThreadId();


            builder.RegisterSerilog(loggerConfiguration);

            return builder.Build();
        }
    }
}
