/*
 * Collects named analytics events in a blocking queue and sends each from one background loop,
 * either as an indented JSON PUT to a remote address or as a file write when that address is a
 * file URI. Initialize must run once before TryReport. It migrates and loads two versioned JSON
 * files, one of events already sent under a "_first" name and one of reports that failed to send,
 * then requeues the failed reports and starts the loop. The first report of each event name is
 * sent under its "_first" name and recorded. FinishAsync stops the loop, which moves unsent
 * reports to the failed list, and saves both files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Downloader.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZentaTro.Scripts.Analytics
{
    public class AnalyticsService
    {
        /// <summary>
        /// Written as "version" in every file this class saves; Initialize discards the version it
        /// reads back.
        /// </summary>
        private const int LATEST_VERSION = 1;

        /// <summary>
        /// Set once in the constructor, true when the first-events file does not exist yet, so it
        /// reflects the state before Initialize runs.
        /// </summary>
        public bool IsFirstLaunch { get; private set; }
        public bool IsInitialized { get; private set; } = false;
        
        private readonly ILogger logger;
        private readonly string firstReportsPath;
        private readonly string failedQueuePath;
        
        private Uri remoteAddress;
        /// <summary>
        /// Copied from cts in Initialize before the loop starts; SendLoop checks it for each report
        /// and diverts reports to failedQueue once FinishAsync cancels.
        /// </summary>
        private CancellationToken ct;
        /// <summary>
        /// Reports whose send failed, saved under "queue" in failedQueuePath and resent on the next
        /// Initialize.
        /// </summary>
        private List<ReportV1> failedQueue = new();
        /// <summary>
        /// Reports recorded under their "_first" names and matched by name ignoring case, so while
        /// the file saves, each event is sent as first only once across runs.
        /// </summary>
        private List<ReportV1> firstReports = new();
        /// <summary>
        /// Unbounded producer-consumer queue: TryReport and TrySendFailedQueue add to it, and
        /// SendLoop is its only consumer.
        /// </summary>
        private BlockingCollection<ReportV1> sendQueue = new();
        private Task sendLoopTask = Task.CompletedTask;
        private CancellationTokenSource cts = new();
        /// <summary>
        /// Allows at most one "error_analytics" event per instance, so a failed send of that event
        /// does not raise another.
        /// </summary>
        private bool analyticsErrorIsCommited = false;

        public AnalyticsService(string localFirstEventsPath, string localQueuePath, ILogger logger)
        {
            firstReportsPath = localFirstEventsPath;
            failedQueuePath = localQueuePath;
            this.logger = logger;
            IsFirstLaunch = !File.Exists(localFirstEventsPath);
        }
        
        public async Task Initialize(Uri remoteAddress)
        {
            // A second call would start a second consumer loop and reload both lists, so it is
            // rejected.
            if (IsInitialized)
                throw new ApplicationException("Analytics: already initialized.");
            
            await AnalyticsMigration.TryMigrateLocalAnalytics(this, firstReportsPath, logger);
            
            this.remoteAddress = remoteAddress;
            try
            {
                // A missing file yields an empty list; a malformed one throws, is caught below and
                // leaves the list empty.
                var (version, analytics) = await ReadVersionedAnalyticsAsync(firstReportsPath, "first");
                firstReports = analytics;
            }
            catch (Exception e)
            {
                logger.Error($"Analytics: failed to read local analytics from '{firstReportsPath}'. Assuming it's empty.", e);
            }
            try
            {
                var (version, analytics) = await ReadVersionedAnalyticsAsync(failedQueuePath, "queue");
                failedQueue = analytics;
            }
            catch (Exception e)
            {
                logger.Error($"Analytics: failed to read queue from '{failedQueuePath}'. Assuming it's empty.", e);
            }
            
            // Stranded reports are queued before the loop starts, so only the loop touches
            // failedQueue from then on.
            await TrySendFailedQueue();

            // The token must be taken before the loop starts, since SendLoop reads ct for every
            // report.
            ct       = cts.Token;
            sendLoopTask = Task.Run(SendLoop);
 
            // Set only after the loop is running, so TryReport calls made earlier are logged and
            // dropped rather than queued.
            IsInitialized   = true;
            logger.Info("Analytics: Initialized");
        }

        private async Task TrySendFailedQueue()
        {
            // send anything stranded in the send queue from previous app run
            if (failedQueue.Count > 0)
            {
                logger.Info($"Analytics: sending {failedQueue.Count} failed events.");
                foreach (var report in failedQueue)
                {
                    sendQueue.Add(report);
                }
                // Saving the emptied list keeps requeued reports from loading again next run; any
                // that fail again are added back by TrySendOrAddToQueueAsync.
                failedQueue.Clear();
                await WriteFailedQueueToFileWithRetries();
            }
        }

        public void TryReportWithDuration(string eventName, TimeSpan duration)
        {
            // TimeSpan.ToString uses the constant format, so 90 seconds becomes "00:01:30".
            TryReport(eventName, new Dictionary<string, string> { { "duration", duration.ToString() } });
        }
        
        public void TryReport(string eventName, Dictionary<string, string> infoDictionary = null)
        {
            if (!IsInitialized)
            {
                logger.Error(new ApplicationException("Analytics: not initialized."));
                return;
            }

            logger.Trace($"Analytics: '{eventName}'.");
            
            // Takes the UTC time and program version at call time, not send time; info falls back
            // to an empty string when no dictionary is given.
            var report = new ReportV1
            {
                eventName = eventName,
                date = DateTime.UtcNow,
                version = Program.Version.ToString(),
                info = (object)infoDictionary ?? "",
            };
            
            // BlockingCollection.Add throws once FinishAsync has called CompleteAdding.
            sendQueue.Add(report);
        }
        
        public async Task FinishAsync()
        {
            if (!IsInitialized) return;

            // stop the send loop, dump whatever's left in the queue to failedQueue
            cts.Cancel();
            // Cancelling first makes reports still in the queue go to failedQueue instead of being
            // sent; CompleteAdding lets the consuming loop end once the queue drains.
            sendQueue.CompleteAdding();
            // Waiting for the loop means failedQueue is complete before it is written.
            await sendLoopTask;

            // save failedQueue. almost always empty, unless we're closing down without internet
            await WriteFailedQueueToFileWithRetries();
            // SendLoop already saves firstReports after each new first event, without retries;
            // this save with retries covers writes that failed there.
            await WriteFirstReportsToFileWithRetries();

            logger.Info("Analytics: FinishAsync completed");
        }
        
        private async Task SendLoop()
        {
            // Blocks until a report arrives and ends only when the queue is completed and empty.
            foreach (var report in sendQueue.GetConsumingEnumerable())
            {
                // if cancelled, just shuffle the remaining reports into the failed queue.
                // they'll be resubmitted next startup.
                if (ct.IsCancellationRequested)
                {
                    failedQueue.Add(report);
                    continue;
                }
                
                ReportV1 reportModified = report;
                
                try
                {
                    // For "launch", the lookup is "launch_first". If absent, the report is sent as
                    // "launch_first" and recorded, and later ones go as "launch". A report already
                    // named "x_first" is sent unchanged and recorded only if absent.
                    var eventIsFirst = report.eventName.EndsWith("_first");
                    var eventNameWithFirst = eventIsFirst ? report.eventName : report.eventName + "_first";
                    
                    var existsInFirstReports = firstReports.Any(x => x.eventName.Equals(eventNameWithFirst, StringComparison.OrdinalIgnoreCase));
                    
                    // if this is the first time, save it's
                    if (!eventIsFirst)
                    {
                        eventIsFirst = !existsInFirstReports;
                        if (eventIsFirst)
                        {
                            reportModified = new ReportV1(eventNameWithFirst, report.date, report.version, report.info);
                        }
                    }
                    
                    // A failed send still counts: the report goes to failedQueue and is recorded
                    // below, so its resend keeps the "_first" name.
                    await TrySendOrAddToQueueAsync(reportModified);
                    
                    // if this is first, save this locally so it won't be sent again next time
                    if (eventIsFirst && !existsInFirstReports)
                    {
                        firstReports.Add(reportModified);
                        try
                        {
                            // Written without retries so the loop does not stall here; FinishAsync
                            // writes the file again with retries.
                            await WriteFirstReportsToFile();
                            logger.Info($"Analytics: saved event '{reportModified.eventName}'.");
                        }
                        catch (Exception e)
                        {
                            logger.Error($"Analytics: failed to save '{reportModified.eventName}'. It will be first again next time.", e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A null event name throws in the name checks above, so such a report is
                    // neither sent nor queued.
                    logger.Error($"Analytics: failed to send '{reportModified.eventName}'.", e);
                }
            }
        }

        private async Task TrySendOrAddToQueueAsync(ReportV1 report)
        {
            try
            {
                await SendAsync(report);
                logger.Info($"Analytics: sent '{report.eventName}'.");
            }
            catch (Exception sendEx)
            {
                // Any failure, network or file write, puts the report in failedQueue, which is
                // saved at once so it outlasts an abrupt exit.
                logger.Warning($"Analytics: failed to send '{report.eventName}'. Queueing.", sendEx);
                failedQueue.Add(report);
                try
                {
                    await WriteFailedQueueToFile();
                }
                catch (Exception queueEx)
                {
                    logger.Error($"Analytics: failed to save queue '{report.eventName}'.", queueEx);
                }

                if (!analyticsErrorIsCommited)
                {
                    analyticsErrorIsCommited = true;
                    // Goes through TryReport, so it enters sendQueue and gets the same first-event
                    // handling as any other report.
                    Task.Run(() => TryReport("error_analytics"));
                }
            }
        }
        
        private async Task SendAsync(ReportV1 report)
        {
            // id and userId are fixed at zero; clientId prefers the registry tag, falls back to
            // the key and is null outside Windows; createdAt uses the round-trip ISO 8601 "o"
            // format.
            var payload = new
            {
                id = 0,
                userId = 0L,
                clientId = IdentityHelper.ReadInstallerTag() ?? IdentityHelper.ReadInstallerKey(),
                createdAt = report.date.ToString("o"),
                type = "launcher_tracking",
                payload = new Dictionary<string, object>
                {
                    ["id"] = report.eventName,
                    ["info"] = report.info,
                    ["version"] = report.version
                }
            };

            string json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            // With a file URI the JSON goes to disk instead of being uploaded, and each report
            // overwrites the one before.
            if (remoteAddress.IsFile)
            {
                // Convert to local path by trimming the leading '\'
                string filePath = remoteAddress.LocalPath.TrimStart('\\');
                await File.WriteAllBytesAsync(filePath, bytes);
            }
            else
            {
                using var client = new WebClient { Encoding = Encoding.UTF8 };
                client.Headers.Add("Content-Type", "application/json;charset=utf-8");
                // A non-success HTTP status makes UploadDataTaskAsync throw a WebException, which
                // TrySendOrAddToQueueAsync treats as a failed send.
                await client.UploadDataTaskAsync(remoteAddress, "PUT", bytes);
            }
        }

        /// <summary>
        /// Returns version -1 and an empty list when the file is absent; invalid JSON or a missing
        /// "version" or payload property throws, and Initialize catches it.
        /// </summary>
        private async Task<(int, List<ReportV1>)> ReadVersionedAnalyticsAsync(string path, string payloadProperty)
        {
            if (File.Exists(path))
            {
                var json = await File.ReadAllTextAsync(path);
                var versionedContainer = JObject.Parse(json);
                var version = versionedContainer["version"].Value<int>();
                var payload = versionedContainer[payloadProperty].Children<JObject>().Select(j => new ReportV1
                {
                    eventName = j.Value<string>("eventName"),
                    date = j.Value<DateTime>("date"),
                    version = j.Value<string>("version"),
                    info = j.Value<object>("info"),
                }).ToList();
                return (version, payload);
            }
            return (-1, new List<ReportV1>());
        }
        
        private async Task WriteFailedQueueToFileWithRetries()
        {
            await Action_With5Retries_10SecDelay(WriteFailedQueueToFile, "Analytics: WriteFailedQueueToFileWithRetries failed");
        }
        
        private async Task WriteFirstReportsToFileWithRetries()
        {
            await Action_With5Retries_10SecDelay(WriteFirstReportsToFile, "Analytics: WriteFirstReportsToFileWithRetries failed");
        }

        /// <summary>
        /// Tries up to five times with 10-second waits between attempts. Failures 1 to 4 log
        /// warnings, and the fifth logs an error and returns without throwing, after about 40
        /// seconds of waiting in total.
        /// </summary>
        private async Task Action_With5Retries_10SecDelay(Func<Task> action, string errorText)
        {
            int tryNumber = 1;
            while (tryNumber <= 5)
            {
                try
                {
                    await action();
                    break;
                }
                catch (Exception e)
                {
                    if (tryNumber == 5)
                    {
                        logger.Error(errorText, e);
                    }
                    else
                    {
                        logger.Warning(errorText, e);
                        await Task.Delay(10000); // Wait 10 seconds before retrying
                    }
                }
                tryNumber++;
            }
        }
        
        private async Task WriteFailedQueueToFile()
        {
            await WriteVersionedAnalyticsAsync(failedQueue, "queue", failedQueuePath);
        }
        
        private async Task WriteFirstReportsToFile()
        {
            await WriteVersionedAnalyticsAsync(firstReports, "first", firstReportsPath);
        }

        /// <summary>
        /// Public so migration can replace the first-events file; firstReports in memory is not
        /// touched, but Initialize reads the file after migration.
        /// </summary>
        public async Task WriteMigratedFirstReportsToFile(List<ReportV1> newAnalytics)
        {
            await WriteVersionedAnalyticsAsync(newAnalytics, "first", firstReportsPath);
        }

        /// <summary>
        /// Produces {"version": 1, "&lt;payloadProperty&gt;": [reports]} and overwrites the whole
        /// file each time.
        /// </summary>
        private static async Task WriteVersionedAnalyticsAsync(List<ReportV1> payload, string payloadProperty, string path)
        {
            var versionedContainer = new Dictionary<string, object>
            {
                ["version"] = LATEST_VERSION,
                [payloadProperty] = payload // Assign the list payload
            };
            var json = JsonConvert.SerializeObject(versionedContainer, Formatting.Indented);
            await File.WriteAllTextAsync(path, json);
        }
    }
}
