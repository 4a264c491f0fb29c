/*
 * Exception for bad configuration, built from a message or by wrapping another exception and
 * reusing its message.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    class BadConfiguration : ApplicationException
    {
        public BadConfiguration(string message) : base(message)
        {
        }

        public BadConfiguration(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}
