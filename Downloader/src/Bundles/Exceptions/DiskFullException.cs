/*
 * Exception for a file download from a URL that failed after a number of tries because the disk
 * was full.
 */
using System;

namespace Downloader.Bundles.Exceptions
{
    public class DiskFullException : ApplicationException
    {
        public DiskFullException(string localPath, Uri remoteUrl, int tries, Exception innerEx)
            : base(string.Format("Failed to download file {0} from {1} in {2} tries due to DISK FULL", localPath, remoteUrl, tries), innerEx)
        {
        }
    }
}
