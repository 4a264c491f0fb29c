/*
 * Exception whose message is always "Maintenance", optionally wrapping the exception that caused
 * it.
 */
using System;

namespace ZentaTro.Scripts.Errors
{
    [Serializable]
    public class MaintenanceException : ApplicationException
    {
        public MaintenanceException() : base("Maintenance")
        {
        }

        public MaintenanceException(Exception innerException) : base("Maintenance", innerException)
        {
        }
    }
}
