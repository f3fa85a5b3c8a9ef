/*
 * Contract for downloading a URL to a file path, with integer progress reports and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UnicViewInstaller
{
    public interface IDownloadService
    {
        Task DownloadFileWithProgressAsync(string fileUrl, string tempFilePath, IProgress<int> progress, CancellationToken cancellationToken);
    }
}
