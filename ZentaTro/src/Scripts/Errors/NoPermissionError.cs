/*
 * Exception signalling that a directory cannot be modified, with the directory's path quoted in
 * its message.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    class NoPermissionError : ApplicationException
    {
        /// <summary>
        /// Passes a null inner exception to the other constructor.
        /// </summary>
        public NoPermissionError(string path)
            : this(path, null)
        {
        }

        public NoPermissionError(string path, System.Exception innerException)
            : base("No permission to modify directory '" + path + "'", innerException)
        {
        }
    }
}
