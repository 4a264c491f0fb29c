/*
 * Forwards log calls to Serilog's static Log and casts the downloader's LogLevel directly to
 * LogEventLevel, so the numeric values of the two enums have to match. Finish closes and flushes
 * that global logger synchronously and returns a completed task.
 */
using System;
using System.Threading.Tasks;
using Downloader.Logging;
using Serilog;
using Serilog.Events;
using ILogger = Downloader.Logging.ILogger;

namespace ZentaTro.Scripts.Downloader
{
    public class SerilogLogger : ILogger
    {
        public void Log(LogLevel level, string message)
        {
            Serilog.Log.Write((LogEventLevel)level, message);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            Serilog.Log.Write((LogEventLevel)level, exception, message);
        }

        public Task Finish()
        {
            Serilog.Log.CloseAndFlush();
            return Task.CompletedTask;
        }
    }
}
