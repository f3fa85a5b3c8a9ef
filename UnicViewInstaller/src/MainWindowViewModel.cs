/*
 * Drives the main window. On load it fetches the application list, wraps each entry in an
 * ApplicationViewModel and runs a version check and update over all of them; a dispatcher timer
 * repeats that check every five minutes. Start requests arriving over IPC launch the requested
 * application from its registry path and ask the window to hide, but while a check is running they
 * are queued and launched once it ends. The _isCheckingVersionAndUpdating flag and that queue are
 * the state shared between the check and the IPC handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Microsoft.Extensions.Logging;
using Serilog;

using CommunityToolkit.Mvvm.Input;

using Environment = System.Environment;
using System.Windows.Threading;
using UnicViewIPCInterface;

namespace UnicViewInstaller
{
    public sealed class MainWindowViewModel : ViewModelBase
    {
        private readonly HttpRequester _httpRequester;
        private readonly IpcManager _ipcManager;
        private readonly ILogger<App> _logger;
        private RegistryPathManager _registryPathManager;
        private DispatcherTimer? _timer;
        public IConsoleLogger ConsoleLogger { get; }
        public event EventHandler<EventArgs>? CloseGUIRequestedEvent;

        public ICommand OnLoadedCommand { get; }

        private ICommand _detectCommand = null!;

        public ICommand DetectCommand
        {
            get => _detectCommand;
            set
            {
                if (Equals(_detectCommand, value)) return;
                _detectCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand OpenLogDirectoryCommand { get; }

        private bool _isCheckingVersionAndUpdating;
        /// <summary>
        /// Holds start requests received during a version check; the check's finally block drains
        /// and clears it.
        /// </summary>
        private List<ApplicationStartEventArgs> _applicationStartEvents = new();

        public string Version => ApplicationVersionHelper.GetVersionString();
        public string Title => $"UnicView Installer {Version}";

        /// <summary>
        /// Starts empty rather than null, so a timer tick or DetectCommand before OnLoaded finishes
        /// iterates nothing.
        /// </summary>
        private List<ApplicationViewModel>? _applicationViewModels = new();

        public List<ApplicationViewModel>? ApplicationViewModels
        {
            get => _applicationViewModels;
            set
            {
                if (Equals(_applicationViewModels, value)) return;
                _applicationViewModels = value;
                OnPropertyChanged();
            }
        }

        public MainWindowViewModel(HttpRequester httpRequester,
            IpcManager ipcManager,
            IConsoleLogger consoleLogger,
            ILogger<App> logger,
            RegistryPathManager registryPathManager)
        {
            _httpRequester = httpRequester;
            _ipcManager = ipcManager;
            ConsoleLogger = consoleLogger;
            _logger = logger;
            _registryPathManager = registryPathManager;
            OnLoadedCommand = new AsyncRelayCommand(OnLoaded);
            // Forwards detection to each application view model in turn.
            DetectCommand = new RelayCommand(() => { ApplicationViewModels.ForEach(x => x.DetectCommand.Execute(null)); });
            OpenLogDirectoryCommand = new RelayCommand(() =>
            {
                // Opens Explorer with the log file selected; the path is quoted in case it
                // contains spaces.
                Process.Start("explorer.exe", "/select, \"" + GlobalDirectoryProvider.LogFilePath + "\"");
            });

            ipcManager.ApplicationStartEvent += OnStartApplicationEvent;
            _timer = new DispatcherTimer();
            _timer.Tick += TimerElapsed;
            // Uses a five-minute interval; DispatcherTimer raises Tick on the UI dispatcher
            // thread.
            _timer.Interval = new TimeSpan(0, 5, 0);
            _timer.Start();
        }

        private void OnStartApplicationEvent(object? sender, ApplicationStartEventArgs e)
        {
            if (_isCheckingVersionAndUpdating)
            {
                Log.Information("Adding application start to initialization list {app}", e.ApplicationApiIdentifier);
                _applicationStartEvents.Add(e);
            }
            else
            {
                Log.Information("Not updating, initializing app {app} with the following arguments: {args}",
                    e.ApplicationApiIdentifier, e.CommandLineArguments);
                StartApplication(e.ApplicationApiIdentifier, e.CommandLineArguments);
            }
        }

        private void StartApplication(string applicationApiIdentifier, string commandLineArguments)
        {
            Log.Information("Launching application: {application}", applicationApiIdentifier);
            // The executable path comes from the registry path manager for the given identifier;
            // after launching, the window is asked to hide.
            Process.Start(_registryPathManager.GetPath(applicationApiIdentifier), commandLineArguments);
            CloseGUIRequestedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The handler is async void to match the Tick signature, so exceptions are caught here
        /// rather than left to escape to the dispatcher.
        /// </summary>
        private async void TimerElapsed(object? sender, EventArgs eventArgs)
        {
            try
            {
                await CheckApplicationsVersionsAndUpdateAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to check applications.");
            }
        }

        private async Task CheckApplicationsVersionsAndUpdateAsync()
        {
            _isCheckingVersionAndUpdating = true;
            try
            {
                // Applications are checked one after another, not in parallel, and an exception
                // stops the remaining ones.
                foreach (var applicationViewModel in ApplicationViewModels)
                {
                    await applicationViewModel.CheckVersionAndUpdateAsync();
                }
            }
            finally
            {
                _isCheckingVersionAndUpdating = false;
                // Runs even when a check threw, so start requests queued during a failed check are
                // still launched; for example, two starts queued during an update launch in
                // arrival order, and then the list is emptied.
                _applicationStartEvents.ForEach(x =>
                {
                    StartApplication(x.ApplicationApiIdentifier, x.CommandLineArguments);
                });
                _applicationStartEvents.Clear();
            }
        }

        private async Task OnLoaded()
        {
            try
            {
                var applications = await _httpRequester.ListApplicationsAsync();
                // A null list from the service throws here and is logged below, leaving
                // ApplicationViewModels as it was.
                ApplicationViewModels = applications!
                    .Select(x => new ApplicationViewModel(x, _httpRequester, _ipcManager, _registryPathManager, ConsoleLogger, _logger))
                    .ToList();
                await CheckApplicationsVersionsAndUpdateAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to load applications.");
            }
        }
    }
}
