/*
 * Runs one endless background loop that reads the url and the period from Configuration on every
 * pass, so a replaced Configuration takes effect at the next poll. Status is written from that
 * loop, and a successful poll clears the failure flag so the next failure is reported again.
 */
using System;
using System.Threading.Tasks;
using Downloader.Bundles;
using Downloader.Configuration;
using Downloader.Logging;
using Downloader.Threading;
using Newtonsoft.Json.Linq;
using ZentaTro.Scripts.Errors;

namespace Patcher.ServerStatus
{
    /// <summary>
    /// Polls the status server at "config-service:status.url" ({"status": "available"} or
    /// {"status": "maintenance"}) every "launcher:status-period-ms". A change of status, the first
    /// answer included, raises IsMaintanceChanged; a failed poll raises FailedToConnect once and
    /// makes the status unknown again. Events go through the event dispatcher.
    /// </summary>
    public class ServerStatusManager
    {
        public const string Unknown = "unknown";
        public const string Available = "available";
        public const string Maintenance = "maintenance";

        private readonly ILogger logger;
        private readonly IEventDispatcher eventDispatcher;

        public IConfiguration Configuration { get; set; }
        public string Status { get; private set; } = Unknown;

        public event Action<bool> IsMaintanceChanged;
        public event Action<string, StatusServerError> FailedToConnect;

        public ServerStatusManager(ILogger logger, IConfiguration configuration, IEventDispatcher eventDispatcher)
        {
            this.logger = logger;
            this.eventDispatcher = eventDispatcher;
            Configuration = configuration;
        }

        public void Run()
        {
            Task.Run(async () =>
            {
                bool lastPollFailed = false;
                while (true)
                {
                    // An empty or malformed url makes new Uri throw, which counts as a failed
                    // poll.
                    string url = Configuration.GetValue("config-service:status.url", string.Empty);
                    try
                    {
                        var json = await WebUtils.DownloadStringAsync(new Uri(url));
                        var status = JObject.Parse(json).Value<string>("status");
                        // A missing status key gives null and fails here too, as does any other
                        // text.
                        if (status != Available && status != Maintenance)
                            throw new FormatException($"Unknown status '{status}'.");

                        lastPollFailed = false;
                        // After a failure Status is Unknown, so the next good answer always raises
                        // the event: available, then a failure, then available raises
                        // IsMaintanceChanged(false) again.
                        if (status != Status)
                        {
                            logger.Info($"ServerStatusManager: status {Status} -> {status}.");
                            Status = status;
                            eventDispatcher.InvokeAsync(() => IsMaintanceChanged?.Invoke(status == Maintenance));
                        }
                    }
                    catch (Exception e)
                    {
                        // Status is reset on every failure, but the event is raised only on the
                        // first of a run of failures.
                        Status = Unknown;
                        if (!lastPollFailed)
                        {
                            lastPollFailed = true;
                            var error = new StatusServerError(e);
                            logger.Warning($"ServerStatusManager: failed to get status from \"{url}\".", e);
                            eventDispatcher.InvokeAsync(() => FailedToConnect?.Invoke("Status Server is not reachable.", error));
                        }
                    }

                    // Defaults to 5000 ms when the key is absent; the wait follows successes and
                    // failures alike.
                    await Task.Delay(Configuration.GetValue("launcher:status-period-ms", 5000));
                }
            });
        }
    }
}
