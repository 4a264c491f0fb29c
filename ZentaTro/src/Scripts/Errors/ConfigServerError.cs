/*
 * Exception for an unreachable config server, with a fixed message and an optional inner exception
 * that the message refers to.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    [Serializable]
    public class ConfigServerError : ApplicationException
    {
        public ConfigServerError() : base("Config Server is not reachable")
        {
        }

        public ConfigServerError(Exception innerException)
            : base("Config Server is not reachable. See inner exception.", innerException)
        {
        }
    }
}
