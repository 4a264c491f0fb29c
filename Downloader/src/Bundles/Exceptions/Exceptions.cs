/*
 * Two exception types report a hash or length mismatch for a path. Each stores the path and builds
 * its message by prefixing a fixed label to it. The one-argument constructors pass a null inner
 * exception to the two-argument ones.
 */
using System;

namespace Downloader.Bundles.Exceptions
{
    public class HashMismatchException : ApplicationException
    {
        public string Path { get; set; }

        public HashMismatchException(string path)
            : this(path, null)
        {
        }

        public HashMismatchException(string path, Exception innerException)
            : base("Hash mismatch: " + path, innerException)
        {
            // Path has a public setter, so it can later differ from the path shown in Message.
            this.Path = path;
        }
    }

    public class LengthMismatchException : ApplicationException
    {
        public string Path { get; set; }

        public LengthMismatchException(string path)
            : this(path, null)
        {
        }

        public LengthMismatchException(string path, Exception innerException)
            : base("Length mismatch: " + path, innerException)
        {
            this.Path = path;
        }
    }
}
