/*
 * Exception for a failed write of the hash map file, keeping the underlying error as its inner
 * exception.
 */
using System;

namespace Downloader.Bundles.Exceptions
{
    public class SaveHashMapToFileException : ApplicationException
    {
        public SaveHashMapToFileException(Exception innerException) : base("BundlesDownloader: failed to save hash map file.", innerException)
        {
        }
    }
}
