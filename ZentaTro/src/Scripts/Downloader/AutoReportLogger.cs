/*
 * Wraps another logger, forwarding each entry to it at once, and keeps an in-memory copy of the
 * whole log. That copy is zipped and sent as a bug report the first time an Error and the first
 * time a Fatal entry is seen. Log only enqueues and signals an event. A long-running background
 * loop drains the queue, appends lines to fullLog and calls SendFullLogToServ. Finish cancels the
 * loop, wakes it and waits for both the loop and the wrapped logger's Finish.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Downloader.Bundles;
using Downloader.Configuration;
using Downloader.Logging;
using ZentaTro.Scripts.Analytics;

namespace ZentaTro.Scripts.Downloader
{
    public class AutoReportLogger : ILogger
    {
        /// <summary>
        /// Filled by Log from any thread and emptied only by SendLoop.
        /// </summary>
        private readonly ConcurrentQueue<(LogLevel level, string message)> queue = new ConcurrentQueue<(LogLevel, string)>();
        private readonly AutoResetEvent enqueueEvent = new AutoResetEvent(false);
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        private readonly ILogger otherLogger;
        /// <summary>
        /// The initial capacity is 10 MiB of characters. Nothing is ever removed, so the buffer
        /// holds every line since construction.
        /// </summary>
        private readonly StringBuilder fullLog = new StringBuilder(1024 * 1024 * 10);
        private CancellationToken ct;
        private readonly Task sendLoop;
        private volatile bool isSentFullLogToServOnFirstWarning = false;
        private volatile bool isSentFullLogToServOnFirstError = false;
        /// <summary>
        /// Each flag is set once and never cleared. A Fatal entry also sets the Error flag, so a
        /// Fatal that comes first rules out a later Error report. An Error that comes first still
        /// allows one later Fatal report.
        /// </summary>
        private volatile bool isSentFullLogToServOnFirstCritical = false;

        public AutoReportLogger(ILogger otherLogger)
        {
            this.otherLogger = otherLogger;
            this.ct = cts.Token;
            // StartNew with an async delegate returns Task<Task>. Unwrap gives a task that
            // completes only when SendLoop itself ends, and Finish waits on that task.
            sendLoop = Task.Factory.StartNew(SendLoop, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent).Unwrap();
        }

        public void Log(LogLevel level, string message)
        {
            Log(level, message, null);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            // Forwarding happens here on the caller's thread, so the wrapped logger is never
            // delayed by uploads.
            otherLogger?.Log(level, message, exception);
            var s = message;
            if (exception != null)
                s = s + "\r\n" + exception;
            queue.Enqueue((level, s));
            // An AutoResetEvent folds many Sets into one wake. That is enough because the loop
            // drains the whole queue each time.
            enqueueEvent.Set();
        }

        private async Task SendLoop()
        {
            while (!ct.IsCancellationRequested)
            {
                enqueueEvent.WaitOne();
                // Entries enqueued after this Reset are still picked up by the drain below or by
                // the next Set.
                enqueueEvent.Reset();
                try
                {
                    while (queue.TryDequeue(out var log))
                    {
                        var (level, message) = log;
                        bool needSendFullLogToServ = false;

                        // отлавливаем первый раз, всё в fullLog аппендим
                        if (level == LogLevel.Error && !isSentFullLogToServOnFirstError)
                        {
                            // The marker line is written before the triggering entry, so the
                            // uploaded text ends with the entry that caused the upload.
                            isSentFullLogToServOnFirstWarning = true;
                            isSentFullLogToServOnFirstError = true;
                            needSendFullLogToServ = true;

                            fullLog.AppendLine("===== SEND LOG TO SERV AT FIRST Error");
                        }

                        if (level == LogLevel.Fatal && !isSentFullLogToServOnFirstCritical)
                        {
                            isSentFullLogToServOnFirstWarning = true;
                            isSentFullLogToServOnFirstError = true;
                            isSentFullLogToServOnFirstCritical = true;
                            needSendFullLogToServ = true;

                            fullLog.AppendLine("===== SEND LOG TO SERV AT FIRST Critical");
                        }

                        // Each line holds the local time, the UTC Unix seconds, the level name
                        // from FileLogger.CorrectLevel and the message.
                        fullLog.AppendLine(string.Format("{0:MM/dd/yyyy HH:mm:ss} [{1}] [{2}] {3}",
                            DateTime.Now, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), FileLogger.CorrectLevel(level), message));

                        if (needSendFullLogToServ)
                        {
                            // The upload is awaited inside the drain, so a slow send delays later
                            // entries reaching fullLog.
                            await SendFullLogToServ(fullLog.ToString(), message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed send ends the current drain, and its flags are already set, so it
                    // is not retried. The remaining entries wait for the next signal.
                    otherLogger?.Log(LogLevel.Error, "AutoReportLogger: failed to send log.", ex);
                }
            }
        }

        public Task Finish()
        {
            cts.Cancel();
            enqueueEvent.Set();
            return Task.WhenAll(otherLogger?.Finish(), sendLoop);
        }

        private async Task SendFullLogToServ(string fullLogString, string lastMessage)
        {
            using (var fullLogMemoryStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(fullLogString)))
            {
                using (var zipMemoryStream = await ZipUtils.ReadMemoryStreamAndZipInMemory(fullLogMemoryStream, "launcher.log", System.IO.Compression.CompressionLevel.Fastest))
                {
                    // Only the first five lines of the triggering message go into the comment; the
                    // full text is in the zipped log.
                    var commentText = "AUTO REPORT LAUNCHER: " + TruncateStringByLineCount(lastMessage, 5);
                    var commentEmail = "AUTO REPORT LAUNCHER"; // можно будет отличить от юзерских репортов на бэке
                    var installerData = IdentityHelper.ReadInstallerTag() ?? IdentityHelper.ReadInstallerKey();
                    var configuration = Avalonia.AvaloniaLocator.Current.GetService<IConfiguration>();

                    // This logger is passed to the sender, so anything the sender logs comes back
                    // through the same queue.
                    await BugReportSender.Send(commentText, commentEmail, installerData, zipMemoryStream, configuration, this);
                }
            }
        }


        /// <summary>
        /// Returns input up to, but not including, the lineCountMax-th '\n', or the whole string if
        /// it has fewer newlines. For "a\nb\nc" with max 2: the first '\n' is at 1 and the second
        /// at 3, so Substring(0, 3) gives "a\nb". With max 5 the whole string is returned.
        /// </summary>
        private static string TruncateStringByLineCount(string input, int lineCountMax)
        {
            var prevLfIndex = -1;

            for (var i = 0; i < lineCountMax; i++)
            {
                var currLfIndex = input.IndexOf('\n', prevLfIndex + 1);

                if (currLfIndex == -1)
                {
                    // строк меньше, чем нужно - вернуть всё
                    return input;
                }

                prevLfIndex = currLfIndex;
            }

            return input.Substring(0, prevLfIndex);
        }
    }
}
