using Shared.Communication.Rpc.Fetcher;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads a file into a folder in the background. A file already there under the same name
    /// is taken as it is (a cached file). A server the system does not trust is trusted when its
    /// certificate chains to the CA that caOfHost gives for its host, as a Controller's does.
    /// </summary>
    public class FileDownloader(string downloadPath, Func<string, string?>? caOfHost = null)
    {
        public event Action<string, bool, bool> OnDownloadCompleted;
        public event Action<Exception> OnDownloadErrored;

        public void Download(string url, bool forceUpdate)
        {
            Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory(downloadPath);
                    var fileName = Path.GetFileName(new Uri(url).LocalPath);
                    var filePath = Path.Combine(downloadPath, string.IsNullOrEmpty(fileName) ? "client-update" : fileName);
                    if (File.Exists(filePath))
                    {
                        OnDownloadCompleted?.Invoke(fileName, forceUpdate, true);
                        return;
                    }

                    using var client = new HttpClient(RestFetcher.TrustingCaOf(host => caOfHost?.Invoke(host)));
                    var bytes = await client.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(filePath + ".part", bytes);
                    File.Move(filePath + ".part", filePath);
                    OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);
                }
                catch (Exception e)
                {
                    Log.Warn($"Download of '{url}' failed: {e.Message}");
                    OnDownloadErrored?.Invoke(e);
                }
            });
        }
    }
}
