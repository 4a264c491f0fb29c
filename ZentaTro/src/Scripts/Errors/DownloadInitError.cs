/*
 * Wraps a download setup failure and reuses the inner exception's message as its own.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    class DownloadInitError : ApplicationException
    {
        public DownloadInitError(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}
