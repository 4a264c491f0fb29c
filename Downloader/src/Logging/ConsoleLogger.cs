/*
 * Formats each entry as local time, level and message on one line, adds the exception's text on
 * the following lines, and writes it to standard output; Finish only flushes.
 */
using System;
using System.Threading.Tasks;

namespace Downloader.Logging
{
    /// <summary>
    /// Writes each entry, with its exception, to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Log(LogLevel level, string message)
        {
            Log(level, message, null);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            // Month first, 24-hour clock.
            var line = string.Format("{0:MM/dd/yyyy HH:mm:ss} [{1}] {2}", DateTime.Now, level, message);
            if (exception != null)
                line = line + Environment.NewLine + exception;
            Console.WriteLine(line);
        }

        public Task Finish()
        {
            Console.Out.Flush();
            return Task.CompletedTask;
        }
    }
}
