/*
 * Writes log entries to a file on a background task. Log filters by minimum level and enqueues.
 * The task, which owns the file stream, drains the queue, writes formatted lines and flushes after
 * each batch. Finish cancels, wakes the writer and returns its task, which writes any remaining
 * entries before closing the file. CorrectLevel supplies the level names that AutoReportLogger
 * also uses, and BackupFile rotates numbered copies of a log file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Downloader.Logging;

namespace ZentaTro.Scripts.Downloader
{
    class FileLogger : ILogger
    {
        private readonly ConcurrentQueue<(LogLevel level, string message)> queue = new ConcurrentQueue<(LogLevel, string)>();
        /// <summary>
        /// The event stays set until the writer resets it. A Set from Log between WaitOne and Reset
        /// can be cleared, but its entry was enqueued before the Reset and is still drained in the
        /// same pass.
        /// </summary>
        private readonly ManualResetEvent enqueueEvent = new ManualResetEvent(false);
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly LogLevel minLevel;
        public string FilePath { get; private set; }
        private readonly Task writeTask;

        public void Log(LogLevel level, string message)
        {
            Log(level, message, null);
        }

        public void Log(LogLevel level, string message, Exception exception)
        {
            // Entries below minLevel are dropped before queuing. With Info as the minimum, Verbose
            // entries never reach the file.
            if (level < minLevel) return;
            string finalMessage = message;
            if (exception != null)
                finalMessage = finalMessage + "\r\n" + exception;
            queue.Enqueue((level, finalMessage));
            enqueueEvent.Set();
        }

        /// <summary>
        /// Passing true selects Verbose as the minimum; false selects Info.
        /// </summary>
        public FileLogger(string filePath, bool includeTraceAndDebug = false) :
            this(filePath, includeTraceAndDebug ? LogLevel.Verbose : LogLevel.Info)
        { }

        public FileLogger(string filePath, LogLevel minLevel = LogLevel.Verbose)
        {
            this.minLevel = minLevel;
            var ct = cts.Token;
            // Cancellation also sets the event, so a writer blocked in WaitOne wakes up.
            ct.Register(() => enqueueEvent.Set());
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir)) // единственный должен проверять директорию, потому что только он создает файл
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // FileMode.Create truncates an existing file, so each run starts a new log unless
            // BackupFile moved the old one first. FileShare.Read lets other processes read the
            // file while it is open.
            FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write,
                FileShare.Read);
            FilePath = filePath;
            writeTask = Task.Run(() =>
            {
                using (fileStream)
                {
                    using (StreamWriter file = new StreamWriter(fileStream))
                    {
                        file.AutoFlush = false; // just to be sure

                        while (!ct.IsCancellationRequested)
                        {
                            enqueueEvent.WaitOne();
                            enqueueEvent.Reset();
                            while (queue.TryDequeue(out var log))
                            {
                                file.WriteLine(string.Format("{0:MM/dd/yyyy HH:mm:ss} [{1}] {2}", DateTime.Now, CorrectLevel(log.level), log.message));
                            }

                            // Flushing once per drained batch, not per line, limits disk writes
                            // while still making each batch visible to readers.
                            file.Flush();
                        }

                        // What was logged before Finish is written too.
                        while (queue.TryDequeue(out var log))
                            file.WriteLine(string.Format("{0:MM/dd/yyyy HH:mm:ss} [{1}] {2}", DateTime.Now, CorrectLevel(log.level), log.message));
                    }
                }
            });
        }

        public Task Finish()
        {
            cts.Cancel();
            enqueueEvent.Set();
            return writeTask;
        }

        /// <summary>
        /// Returns "Verbose" and "Fatal" for those two levels and the enum name for every other
        /// level.
        /// </summary>
        public static string CorrectLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Verbose: return "Verbose";
                case LogLevel.Fatal: return "Fatal";
                default: return level.ToString();
            }
        }

        /// <summary>
        /// Shifts the numbered copies up by one, moves path into slot 1 and deletes the copy at
        /// maxCopyCount. For "launcher.log" with 3, the order is: launcher3.log is deleted,
        /// launcher2 goes to 3, launcher1 goes to 2, and launcher.log goes to launcher1.log. The
        /// numbered names are built from the file name alone, so they resolve against the current
        /// working directory.
        /// </summary>
        public static void BackupFile(string path, int maxCopyCount = 3)
        {
            var filename = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var oldestFile = string.Format("{0}{1}{2}", filename, maxCopyCount, ext);
            if (File.Exists(oldestFile))
                File.Delete(oldestFile);

            for (var i = maxCopyCount - 1; i > 0; --i)
            {
                var src = string.Format("{0}{1}{2}", filename, i, ext);
                var dst = string.Format("{0}{1}{2}", filename, i + 1, ext);

                if (File.Exists(src))
                    File.Move(src, dst);
            }

            if (File.Exists(path))
                File.Move(path, filename + "1" + ext);
        }
    }
}
