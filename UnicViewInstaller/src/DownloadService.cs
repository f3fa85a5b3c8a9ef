/*
 * Streams a file from a URL to a local path while reporting percentage progress. The whole
 * request-and-write sequence runs inside a retry policy, so a failed attempt restarts from the
 * beginning with a fresh client and a recreated file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Polly.Retry;

namespace UnicViewInstaller;
public class DownloadService : IDownloadService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<App> _logger;
    private static AsyncRetryPolicy _retryPolicy;

    public DownloadService(IHttpClientFactory httpClientFactory,
        ILogger<App> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Retries up to five times on any exception. Polly numbers attempts from 1, so the waits
        // are 1000, 2000, 4000, 8000 and 16000 ms, and each retry is logged before its wait.
        _retryPolicy = Policy.Handle<Exception>().WaitAndRetryAsync(5,
            retryAttempt => TimeSpan.FromMilliseconds(500 * Math.Pow(2, retryAttempt)), (exception, timeSpan, retryCount, context) =>
            {
                _logger.LogError(exception, "Retry #{retryCount} due to {exceptionMessage}", retryCount,
                    exception.Message);
            });
    }

    public async Task DownloadFileWithProgressAsync(string fileUrl, string tempFilePath, IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        await _retryPolicy.ExecuteAsync(async () =>
        {
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Accept.Clear();
            using var response =
                await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var totalBytes = response.Content.Headers.ContentLength;

            // FileMode.Create truncates any partial file left by an earlier attempt.
            using var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None,
                4096, true);
            var buffer = new byte[4096];
            var totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesRead += bytesRead;
                if (totalBytes.HasValue)
                {
                    // Progress is reported only when the server sent Content-Length; for example,
                    // 524,288 of 1,048,576 bytes gives (int)50.0 = 50.
                    var percentage = (int)((double)totalBytesRead / totalBytes.Value * 100);
                    progress.Report(percentage);
                }
            }
        });
    }
}
