/*
 * Log severity levels and a logger interface. Verbose and Fatal are aliases of Trace and Critical,
 * and Finish returns a task the caller can await.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Downloader.Logging
{
    public enum LogLevel
    {
        Trace,
        Verbose = Trace,
        Debug,
        Info,
        Warning,
        Error,
        Critical,
        Fatal = Critical
    }

    public interface ILogger
    {
        void Log(LogLevel level, string message);
        void Log(LogLevel level, string message, Exception exception);
        Task Finish();
    }
}
