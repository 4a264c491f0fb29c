/*
 * Exception for an unreachable status server, with a fixed message and an optional inner exception
 * that the message refers to.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    [Serializable]
    public class StatusServerError : ApplicationException
    {
        public StatusServerError() : base("Status Server is not reachable")
        {
        }

        public StatusServerError(Exception innerException)
            : base("Status Server is not reachable. See inner exception.", innerException)
        {
        }
    }
}
