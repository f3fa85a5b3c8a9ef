// Stand-in for the Clowd.Squirrel package, with the calls that App makes. The Windows shell
// (shortcuts, AppUserModelId) and the update server are stand-ins: they do nothing and find no release.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Squirrel
{
    [Flags]
    public enum ShortcutLocation
    {
        StartMenu = 1,
        Desktop = 2,
        Startup = 4,
    }

    public sealed class SemanticVersion
    {
        public SemanticVersion(string version)
        {
            Version = version;
        }

        public string Version { get; }

        public override string ToString() => Version;
    }

    public interface IAppTools
    {
        void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly);
        void RemoveShortcutForThisExe(ShortcutLocation locations);
        void SetProcessAppUserModelId();
    }

    public static class SquirrelRuntimeInfo
    {
        public static string EntryExePath => Environment.ProcessPath!;
    }

    public static class SquirrelAwareApp
    {
        /// <summary>
        /// --squirrel-install and --squirrel-uninstall run their hook and exit the process; any other
        /// start runs onEveryRun, with firstRun set by --squirrel-firstrun.
        /// </summary>
        public static void HandleEvents(Action<SemanticVersion, IAppTools> onInitialInstall,
            Action<SemanticVersion, IAppTools> onAppUninstall, Action<SemanticVersion, IAppTools, bool> onEveryRun)
        {
            var args = Environment.GetCommandLineArgs();
            var tools = new ShellTools();
            for (var i = 1; i + 1 < args.Length; i++)
            {
                var hook = args[i] switch
                {
                    "--squirrel-install" => onInitialInstall,
                    "--squirrel-uninstall" => onAppUninstall,
                    _ => null,
                };
                if (hook == null) continue;
                hook(new SemanticVersion(args[i + 1]), tools);
                Environment.Exit(0);
            }

            onEveryRun(new SemanticVersion(FileVersionInfo.GetVersionInfo(SquirrelRuntimeInfo.EntryExePath).FileVersion ?? "0.0.0"),
                tools, Array.IndexOf(args, "--squirrel-firstrun") > 0);
        }

        private sealed class ShellTools : IAppTools
        {
            public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly)
            {
            }

            public void RemoveShortcutForThisExe(ShortcutLocation locations)
            {
            }

            public void SetProcessAppUserModelId()
            {
            }
        }
    }

    public sealed class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath)
        {
        }

        /// <summary>
        /// The version that was applied, or null when the server has no newer release.
        /// </summary>
        public Task<SemanticVersion?> UpdateApp()
        {
            return Task.FromResult<SemanticVersion?>(null);
        }

        public static void RestartApp()
        {
            Process.Start(SquirrelRuntimeInfo.EntryExePath);
            Environment.Exit(0);
        }

        public void Dispose()
        {
        }
    }
}
