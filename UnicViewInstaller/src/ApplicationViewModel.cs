/*
 * Drives one application's entry in the installer UI. It reads the installed version from the
 * current user's Uninstall registry entries, fetches the latest release info over HTTP, and
 * derives button texts, visibilities and command availability from those two values. Detect
 * refreshes both values and re-evaluates every command, and it runs again after each install or
 * uninstall. Installing downloads the release, renames it to .exe and runs it for the current
 * user, silently when updating, while showing progress; uninstalling runs the registry's uninstall
 * command. No install starts while the application is reported running, and an install in progress
 * blocks updates.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;   
using System.Windows.Media.Imaging;
using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using UnicViewIPCInterface;

namespace UnicViewInstaller
{
    public sealed class ApplicationViewModel : ViewModelBase
    {
        private readonly ApplicationModel _applicationModel;
        private readonly HttpRequester _httpRequester;
        private readonly ILogger<App> _logger;
        /// <summary>
        /// Percentage from 0 to 100, set by the download progress callback.
        /// </summary>
        private int _downloadProgressValue;
        /// <summary>
        /// Hidden until an install starts, and hidden again when the install ends or fails.
        /// </summary>
        private Visibility _downloadProgressVisibility = Visibility.Hidden;
        /// <summary>
        /// Empty means not installed; that one fact decides whether Install or Uninstall is
        /// offered.
        /// </summary>
        private string _installedVersionString = "";
        /// <summary>
        /// Null until the first Detect; installs read the download URL from it.
        /// </summary>
        private VersionResponse _latestVersionInfo;
        private AsyncRelayCommand _detectCommand;
        private AsyncRelayCommand _installCommand;
        private AsyncRelayCommand _uninstallCommand;
        private AsyncRelayCommand _updateCommand;
        private AsyncRelayCommand _openApplicationCommand;
        /// <summary>
        /// Set only while InstallApplication runs past its running-application check; while set,
        /// CanUpdate returns false.
        /// </summary>
        private bool _isInstalling;

        private readonly IpcManager _ipcManager;
        private readonly RegistryPathManager _registryPathManager;
        private readonly IConsoleLogger _consoleLogger;

        private string _openApplicationButtonString = "Open";

        public ApplicationViewModel(ApplicationModel applicationModel,
            HttpRequester httpRequester, IpcManager ipcManager,
            RegistryPathManager registryPathManager,
            IConsoleLogger consoleLogger,
            ILogger<App> logger )
        {
            _applicationModel = applicationModel;
            _httpRequester = httpRequester;
            _ipcManager = ipcManager;
            _registryPathManager = registryPathManager;
            _consoleLogger = consoleLogger;
            _logger = logger;


            // Detect has no guard. The other four commands are gated by their Can methods, which
            // are re-evaluated only when Detect notifies them.
            DetectCommand = new AsyncRelayCommand(Detect);

            InstallCommand = new AsyncRelayCommand(Install, CanInstall);
            UninstallCommand = new AsyncRelayCommand(Uninstall, CanUninstall);
            UpdateCommand = new AsyncRelayCommand(Update, CanUpdate);
            OpenApplicationCommand = new AsyncRelayCommand(Open, CanOpen);
        }

        public string ApplicationName
        {
            get => _applicationModel.ApplicationName;
        }

        public string DownloadProgressString => $"Downloading... {DownloadProgressValue}%";

        public int DownloadProgressValue
        {
            get => _downloadProgressValue;
            private set
            {
                if (_downloadProgressValue == value)
                {
                    return;
                }

                _downloadProgressValue = value;
                // The progress text is derived from this value, so its notification is raised here
                // too.
                OnPropertyChanged(nameof(DownloadProgressString));
                OnPropertyChanged(nameof(DownloadProgressValue));
            }
        }
        public Visibility DownloadProgressVisibility
        {
            get => _downloadProgressVisibility;
            private set
            {
                if (_downloadProgressVisibility == value)
                {
                    return;
                }

                _downloadProgressVisibility = value;
                OnPropertyChanged(nameof(DownloadProgressVisibility));
            }
        }

        public string InstalledVersionString
        {
            get => _installedVersionString;
            private set
            {
                if (string.Equals(_installedVersionString, value, StringComparison.Ordinal))
                {
                    return;
                }


                _installedVersionString = value;
                // The update text and both button visibilities derive from the installed version,
                // so they are refreshed together.
                OnPropertyChanged(nameof(UpdateButtonString));
                OnPropertyChanged(nameof(InstallButtonVisibility));
                OnPropertyChanged(nameof(UninstallButtonVisibility));
                OnPropertyChanged(nameof(InstalledVersionString));
            }
        }

        public string LatestVersionString
        {
            // Empty until release info has been fetched.
            get => LatestVersionInfo?.Version ?? "";
        }

        public string UpdateButtonString
        {
            get
            {
                // Both versions must be known; otherwise the update button shows no text.
                if (string.IsNullOrWhiteSpace(LatestVersionString))
                {
                    return "";
                }

                if (string.IsNullOrWhiteSpace(InstalledVersionString))
                {
                    return "";
                }

               
                if (!IsVersionUpdateNeeded()) //check if the installed version is less than latest version
                {
                    return "Already up to date!";
                }

                return $"Update to {LatestVersionString}!";
            }
        }

        public string OpenApplicationButtonString
        {
            get => _openApplicationButtonString;
            set
            {
                if (string.Equals(_openApplicationButtonString, value, StringComparison.Ordinal))
                {
                    return;
                }


                _openApplicationButtonString = value;
                OnPropertyChanged(nameof(OpenApplicationButtonString));
            }
        }

        public VersionResponse LatestVersionInfo
        {
            get => _latestVersionInfo;
            private set
            {
                if (Equals(_latestVersionInfo, value))
                {
                    return;
                }

                _latestVersionInfo = value;
                // The derived version string and update text are notified together with the info
                // itself.
                OnPropertyChanged(nameof(LatestVersionString));
                OnPropertyChanged(nameof(UpdateButtonString));
                OnPropertyChanged(nameof(LatestVersionInfo));
            }
        }

        /// <summary>
        /// Builds a new BitmapImage from the model's logo URI on every read.
        /// </summary>
        public ImageSource ApplicationLogo => new BitmapImage(_applicationModel.ApplicationLogo);

        public Visibility InstallButtonVisibility
        {
            get
            {
                if (!CanInstall())
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public Visibility UninstallButtonVisibility
        {
            get
            {
                if (!CanUninstall())
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public AsyncRelayCommand DetectCommand
        {
            get => _detectCommand;
            set
            {
                if (Equals(_detectCommand, value))
                {
                    return;
                }

                _detectCommand = value;
                OnPropertyChanged(nameof(DetectCommand));
            }
        }

        public AsyncRelayCommand InstallCommand
        {
            get => _installCommand;

            set
            {
                if (Equals(_installCommand, value))
                {
                    return;
                }

                _installCommand = value;
                OnPropertyChanged(nameof(InstallCommand));
            }
        }

        public AsyncRelayCommand UninstallCommand
        {
            get => _uninstallCommand;

            set
            {
                if (Equals(_uninstallCommand, value))
                {
                    return;
                }

                _uninstallCommand = value;
                OnPropertyChanged(nameof(UninstallCommand));
            }
        }

        public AsyncRelayCommand UpdateCommand
        {
            get => _updateCommand;

            set
            {
                if (Equals(_updateCommand, value))
                {
                    return;
                }

                _updateCommand = value;
                OnPropertyChanged(nameof(UpdateCommand));
            }
        }
        public AsyncRelayCommand OpenApplicationCommand
        {
            get => _openApplicationCommand;

            set
            {
                if (Equals(_openApplicationCommand, value))
                {
                    return;
                }

                _openApplicationCommand = value;
                OnPropertyChanged(nameof(OpenApplicationCommand));
            }
        }

        /// <summary>
        /// Open is offered only for an installed app that has no pending update.
        /// </summary>
        private bool CanOpen()
        {
            return CanUninstall() && !CanUpdate();
        }

        /// <summary>
        /// Looks up the executable path registered under the app's API identifier and starts it on
        /// a worker thread. The returned Process is disposed at once, which releases only the
        /// handle and leaves the started program running.
        /// </summary>
        private Task Open()
        {
            string applicationIdentifier = _applicationModel.ApplicationApiIdentifier;
            _logger.LogInformation("Manually starting application: {application}.", applicationIdentifier);
            return Task.Run(() =>
            {
                Process.Start(_registryPathManager.GetPath(applicationIdentifier))?.Dispose();
            });
        }



        /// <summary>
        /// An update is a silent install of the latest release.
        /// </summary>
        private async Task Update()
        {
            await InstallApplication(isSilentInstall: true);
        }

        /// <summary>
        /// True only when no install is in progress, both versions are known and the latest version
        /// is newer.
        /// </summary>
        private bool CanUpdate()
        {
            if (_isInstalling)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(InstalledVersionString))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(LatestVersionString))
            {
                return false;
            }

            if (IsVersionUpdateNeeded())
            {
                return true;
            }

            return false;
        }



        private bool IsVersionUpdateNeeded()
        {
            return IsVersionNewer(InstalledVersionString, LatestVersionString);
        }

        /// <summary>
        /// Compares dot-separated numeric parts from left to right, treating missing parts as 0,
        /// and returns true only when latest is strictly greater. For "1.2" against "1.2.1", parts
        /// 1 and 2 tie and then 0 &lt; 1 gives true; "1.10.0" against "1.9.5" gives false at 10
        /// &gt; 9; equal versions give false. A non-numeric part makes int.Parse throw.
        /// </summary>
        private bool IsVersionNewer(string installedVersion, string latestVersion)
        {
            string[] installedVersions = installedVersion.Split(".");
            string[] latestVersions = latestVersion.Split(".");

            for (int i = 0; i < Math.Max(installedVersions.Length, latestVersions.Length); i++)
            {
                int installedVersionPart = i < installedVersions.Length ? int.Parse(installedVersions[i]) : 0;
                int latestVersionPart = i < latestVersions.Length ? int.Parse(latestVersions[i]) : 0;

                if (installedVersionPart < latestVersionPart)
                {
                    return true;
                }

                if (installedVersionPart > latestVersionPart)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the current user's Uninstall keys for the first subkey whose name contains the app
        /// ID and reads its DisplayVersion. A missing Uninstall key, no matching subkey or a
        /// missing value all yield an empty string, which the rest of the class reads as not
        /// installed.
        /// </summary>
        public string GetInstalledVersionString()
        {
            string applicationAppId = _applicationModel.ApplicationAppId;

            string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using var key = Registry.CurrentUser.OpenSubKey(registry_key);
            string version = "";
            foreach (string subkey_name in key?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Substring match, so the first subkey whose name contains the ID wins.
                if (subkey_name.Contains(applicationAppId))
                {
                    using var subkey = key.OpenSubKey(subkey_name);
                    object display_version = subkey.GetValue("DisplayVersion");
                    // Interpolation turns a null value into an empty string.
                    version = $"{display_version}";
                    break;
                }
            }
            return version;
        }

        /// <summary>
        /// Runs the same search as GetInstalledVersionString but returns the UninstallString value,
        /// or null when no subkey matches.
        /// </summary>
        public string GetUninstallString()
        {
            string applicationAppId = _applicationModel.ApplicationAppId;

            string registry_key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using var key = Registry.CurrentUser.OpenSubKey(registry_key);
            foreach (string subkey_name in key.GetSubKeyNames())
            {
                if (subkey_name.Contains(applicationAppId))
                {
                    using RegistryKey subkey = key.OpenSubKey(subkey_name);
                    object command = subkey.GetValue("UninstallString");
                    return command?.ToString();
                }
            }
            return null;
        }

        public async Task<VersionResponse> GetLatestVersionInfoAsync()
        {
            return await _httpRequester.GetLatestVersionAsync(_applicationModel.ApplicationApiIdentifier);
        }

        /// <summary>
        /// Refreshes both versions, then makes every gated command re-check whether it can execute;
        /// the property setters have already notified the bound texts and visibilities.
        /// </summary>
        public async Task Detect()
        {
            _logger.LogInformation("Checking application version.");

            InstalledVersionString = GetInstalledVersionString();
            LatestVersionInfo = await GetLatestVersionInfoAsync();

            InstallCommand.NotifyCanExecuteChanged();
            UninstallCommand.NotifyCanExecuteChanged();
            UpdateCommand.NotifyCanExecuteChanged();
            OpenApplicationCommand.NotifyCanExecuteChanged();

            _logger.LogInformation("Finished checking application version.");
        }

        /// <summary>
        /// Detects first so that CanUpdate sees current versions, then updates only when a newer
        /// release exists.
        /// </summary>
        public async Task CheckVersionAndUpdateAsync()
        {
            await Detect();

            if (CanUpdate())
            {
                _logger.LogInformation("Starting application update.");

                await Update();

                _logger.LogInformation("Finished application update.");
            }
        }

        public async Task Install()
        {
            await InstallApplication(isSilentInstall: false);
        }

        /// <summary>
        /// Shared by Install and Update. If the app is running, it returns without changing any
        /// state. Otherwise it downloads the release, runs the installer, waits for it to exit and
        /// then detects again. A failure at any step is logged and only hides the progress bar;
        /// _isInstalling is cleared on both paths.
        /// </summary>
        private async Task InstallApplication(bool isSilentInstall)
        {
            _logger.LogInformation("Starting application install.");

            bool isApplicationRunning = _ipcManager.IsApplicationRunning(_applicationModel.ApplicationApiIdentifier);

            _logger.LogInformation("Application is running: {isRunning}", isApplicationRunning);

            if (isApplicationRunning)
            {
                return;
            }

            _isInstalling = true;

            DownloadProgressVisibility = Visibility.Visible;
            DownloadProgressValue = 0;

            // Always installs for the current user; updates also pass /VERYSILENT.
            string arguments = "/CURRENTUSER";

            if (isSilentInstall)
            {
                arguments += " /VERYSILENT";
            }

            // Progress<int> is created here, so its callback runs on the context captured now and
            // can set the bound property.
            var percentageProgress = new Progress<int>((percentage) =>
            {
                this.DownloadProgressValue = percentage;
            });


            try
            {
                _logger.LogInformation("Starting application download.");

                string downloadExecutable = await _httpRequester.Download(LatestVersionInfo.DownloadUrl, _applicationModel.ApplicationApiIdentifier, percentageProgress);

                // Forced to 100 in case the last reported value was lower.
                DownloadProgressValue = 100;

                _logger.LogInformation("Finished application download.");

                // The download is renamed to .exe, overwriting any file already there, so it can
                // be started as an executable; the path is then recomputed to match.
                File.Move(downloadExecutable, Path.ChangeExtension(downloadExecutable, ".exe"), true);
                downloadExecutable = Path.ChangeExtension(downloadExecutable, ".exe");

                var processInfo = new ProcessStartInfo()
                {
                    FileName = downloadExecutable,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true
                };

                using var process = new Process() 
                { 
                    StartInfo = processInfo, 
                    EnableRaisingEvents = true, 
                };

                _logger.LogInformation("Starting application installer process.");

                process.Start();
                // Waiting for exit keeps the progress bar visible and _isInstalling set until the
                // installer finishes.
                await process.WaitForExitAsync();

                _logger.LogInformation("Finished application installer process.");

                DownloadProgressVisibility = Visibility.Hidden;
                // Reads the registry again so the UI shows the newly installed version.
                await Detect();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to install application");
                DownloadProgressVisibility = Visibility.Hidden;
            }

            _isInstalling = false;
            _logger.LogInformation("Finished application install.");
        }

        /// <summary>
        /// The app can be installed exactly when no installed version was found.
        /// </summary>
        public bool CanInstall()
        {
            return string.IsNullOrWhiteSpace(InstalledVersionString);
        }

        /// <summary>
        /// Runs the registered uninstall command and waits for it, then detects again so the
        /// buttons switch back to Install.
        /// </summary>
        public async Task Uninstall()
        {
            _logger.LogInformation("Starting uninstall application.");

            string uninstallCommand = GetUninstallString();

            var processInfo = new ProcessStartInfo()
            {
                FileName = uninstallCommand,
                UseShellExecute = false,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
            };

            using var process = new Process()
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true,
            };

            _logger.LogInformation("Starting application uninstaller process.");

            process.Start();
            await process.WaitForExitAsync();

            _logger.LogInformation("Finished application uninstaller process.");

            await Detect();

            _logger.LogInformation("Finished uninstall application.");
        }

        public bool CanUninstall()
        {
            return !CanInstall();
        }
    }
}
