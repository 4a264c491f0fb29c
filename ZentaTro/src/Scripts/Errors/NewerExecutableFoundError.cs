/*
 * Self-update failure exception. Every constructor starts the message with "Failed to finish Self
 * Update", adding either a detail text or an inner exception.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    class NewerExecutableFoundError : ApplicationException
    {
        public NewerExecutableFoundError() : base("Failed to finish Self Update") { }
        public NewerExecutableFoundError(string message) : base("Failed to finish Self Update: " + message) { }
        public NewerExecutableFoundError(Exception ex) : base("Failed to finish Self Update", ex) { }
    }
}
