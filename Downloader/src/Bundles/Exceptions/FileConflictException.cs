/*
 * Exception with a message and an inner exception that also carries the path of the conflicting
 * file in a settable property.
 */
using System;

namespace Downloader.Bundles.Exceptions
{
    public class FileConflictException : ApplicationException
    {
        public string Path { get; set; }

        public FileConflictException(string message, string path, Exception innerEx) : base(message, innerEx)
        {
            Path = path;
        }
    }
}
