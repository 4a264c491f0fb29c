/*
 * Exception for a file download from a URL that failed after a number of tries, wrapping the last
 * underlying error.
 */
using System;

namespace Downloader.Bundles.Exceptions
{
    public class DownloadFailedException : ApplicationException
    {
        public DownloadFailedException(string localPath, Uri remoteUrl, int tries, Exception innerEx)
            : base(string.Format("Failed to download file {0} from {1} in {2} tries.", localPath, remoteUrl, tries), innerEx)
        {
        }
    }
}
