/*
 * Wraps the installer's remote calls: fetching the application catalogue, fetching the latest
 * version of one application, and downloading an installer into the temp folder through the
 * injected download service. Both JSON queries create a client from the factory inside a shared
 * exponential retry policy, so each retry sends a new request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace UnicViewInstaller
{
    public sealed class HttpRequester
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IDownloadService _downloadService;
        private static AsyncRetryPolicy _retryPolicy;
        private ILogger<App> _logger;

        public HttpRequester(IHttpClientFactory httpClientFactory, IDownloadService downloadService,
            ILogger<App> logger)
        {
            _httpClientFactory = httpClientFactory;
            _downloadService = downloadService;
            _logger = logger;
            // Same schedule as the download service: up to five retries on any exception, waiting
            // 1, 2, 4, 8 and then 16 seconds.
            _retryPolicy = Policy.Handle<Exception>().WaitAndRetryAsync(5,
                retryAttempt => TimeSpan.FromMilliseconds(500 * Math.Pow(2, retryAttempt)), (exception, timeSpan, retryCount, context) =>
                {
                    _logger.LogError(exception, "Retry #{retryCount} due to {exceptionMessage}", retryCount,
                        exception.Message);
                });
        }

        public async Task<List<ApplicationModel>?> ListApplicationsAsync()
        {
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                var httpClient = _httpClientFactory.CreateClient();
                // Web defaults make property matching case-insensitive and camelCase; a body that
                // is the JSON literal null yields null rather than an exception.
                return await httpClient.GetFromJsonAsync<List<ApplicationModel>>(
                    "https://licensing.zendavan.example/uvs-updater/versioning/applications",
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            });
        }

        public async Task<VersionResponse?> GetLatestVersionAsync(string applicationApiIdentifier)
        {
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                var httpClient = _httpClientFactory.CreateClient();

                // The identifier becomes the path segment just before /latest.
                return await httpClient.GetFromJsonAsync<VersionResponse>(
                    "https://licensing.zendavan.example/uvs-updater/versioning/" +
                    $"{applicationApiIdentifier}/latest",
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            });
        }

        public async Task<string> Download(string fileUrl, string destinationFilename, IProgress<int> progress)
        {
            // The file lands in the user's temp folder with .exe appended, so a
            // destinationFilename of setup gives setup.exe there; the same name overwrites a
            // previous download.
            var installerFilepath = Path.Combine(Path.GetTempPath(), destinationFilename + ".exe");

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            try
            {
                await _downloadService.DownloadFileWithProgressAsync(fileUrl,
                    installerFilepath, progress, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is logged and rethrown so callers still see it; other exceptions
                // propagate unchanged.
                _logger.LogInformation(e, "Download canceled.");
                throw;
            }

            return installerFilepath;
        }
    }
}
