/*
 * Serializable exception raised when a path has no entry in a hash map, with the path built into
 * its message.
 */
using System;
using System.Runtime.Serialization;

namespace Downloader.Bundles.Exceptions
{
    [Serializable]
    public class HashNotFoundException : ApplicationException
    {
        public HashNotFoundException(string path)
            : base("File with path " + path + " not found in hash map.")
        {
        }

        public HashNotFoundException(string path, Exception inner)
            : base("File with path " + path + " not found in hash map.", inner)
        {
        }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from serialized data, as the
        /// Serializable attribute expects.
        /// </summary>
        protected HashNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
