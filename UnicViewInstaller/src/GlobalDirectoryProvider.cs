/*
 * Builds per-user paths under the local application data folder, inside fixed company and
 * application subfolders. Missing directories are created through a short retry policy before a
 * path is handed back.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Polly;
using Serilog;

namespace UnicViewInstaller;

public sealed class GlobalDirectoryProvider
{
    private const string COMPANY_NAME = "Dorrador Technologies Limited";
    private const string APP_NAME = "UnicView Installer";
    private static Policy? _policy;
    private static readonly int _maxRetryAttempts = 10;
    private readonly ILogger<App>? _logger;

    public GlobalDirectoryProvider(ILogger<App>? logger)
    {
        _logger = logger;
        // Any exception from directory creation is retried up to ten times, 10 ms apart, and
        // logged when a logger was supplied; the policy lives in a static field shared by every
        // instance.
        _policy = Policy.Handle<Exception>()
            .WaitAndRetry(_maxRetryAttempts,
                retryAttempt => TimeSpan.FromMilliseconds(10), (exception, timeSpan, retryCount, context) =>
                {
                    _logger?.LogError(exception, "Retry #{retryCount} due to {exceptionMessage}", retryCount,
                        exception.Message);
                });
    }

    private static string _localApplicationData => GenerateLocalApplicationData();

    private static string GenerateLocalApplicationData()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            COMPANY_NAME,
            APP_NAME);
    }

    public string LocalApplicationData
    {
        get
        {
            CreateDirectoryIfNotExisting(_localApplicationData);
            return _localApplicationData;
        }
    }

    /// <summary>
    /// Being static and side-effect free, it can be read before any instance exists, but unlike
    /// LocalApplicationData it does not create the folders.
    /// </summary>
    public static string LogFilePath => Path.Combine(_localApplicationData,
        "logs", "logs.txt");

    public string GetFilePath(string filePath, params string[] subDirectorySequence)
    {
        // Subdirectories come first and the file name last, so GetFilePath("a.json", "x", "y")
        // yields x\y\a.json and ensures that x\y exists.
        var path = Path.Combine(subDirectorySequence.Concat(new[] { filePath }).ToArray());
        CreateDirectoryIfNotExisting(Path.GetDirectoryName(path));
        return path;
    }

    private void CreateDirectoryIfNotExisting(string? directoryPath)
    {
        _policy.Execute(() => Directory.CreateDirectory(directoryPath));
    }
}
