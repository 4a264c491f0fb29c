/*
 * Enums shared with launcher clients. DownloadOrder has the same numeric values as
 * Downloader.Bundles.Data.DownloadOrder.
 */
namespace LauncherClients.Messages
{
    public enum DownloadOrder
    {
        DontChange = -1,
        Critical,
        HighPriority
    }

    public enum LauncherClientError
    {
        None = 0,
        FileDownloadFailed = 1,
        LauncherError = 2,
        ClientError = 3
    }
}
