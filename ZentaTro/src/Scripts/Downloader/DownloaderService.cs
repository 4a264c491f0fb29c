/*
 * Owns a BundlesDownloader configured from launcher settings and an optional TcpHost, and exposes
 * the steps the app drives. These are: enqueue hash maps for the client and bundles, or for the
 * updater; optionally start a TCP host whose port is written to a file; then Start. Start raises
 * Initialized on the UI thread before the download begins. Failures reported through
 * LogAndInvokeError are logged as critical, stored in Error and sent to App.OnError as fatal. A
 * failed file download is also reported as fatal.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Downloader.Configuration;
using Downloader.Logging;
using Downloader.Sockets;
using Downloader.Threading;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Errors;

namespace ZentaTro.Scripts.Downloader
{
    public class DownloaderService
    {
        public static readonly string LocalHashMapFilename = "h2-hash.map";
        private static readonly string RemoteHashMapFilename = "hash.map";

        private readonly ILogger logger;
        private readonly BundlesDownloader filesDownloader;
        private TcpHost tcpHost = null;

        public BundlesDownloader FilesDownloader => filesDownloader;

        public event Action<BundlesDownloader> Initialized;
        
        /// <summary>
        /// Последняя произошедшая ошибка. Null, если ошибок нет
        /// </summary>
        public Exception Error { get; private set; }
        
        /// <summary>
        /// Stays -1 until TryInitTcpHost has assigned a TcpHost.
        /// </summary>
        public int TcpHostPort => tcpHost != null ? tcpHost.Port : -1;

        public DownloaderService(ILogger logger, IConfiguration configuration,
            IEventDispatcher eventDispatcher)
        {
            this.logger = logger;

            // The thread count is clamped to 1..5, so a configured 8 gives 5 and 0 gives 1. The
            // in-game count is clamped to 1..downloadThreads, so in-game 4 with downloadThreads 3
            // becomes 3.
            var downloadThreads = Math.Min(5, Math.Max(1, configuration.GetValue("launcher:download-threads", 1)));
            var downloadThreadsInGame = Math.Min(downloadThreads, Math.Max(1, configuration.GetValue("launcher:download-threads-in-game", 1)));
            // The save period is taken as configured, with no clamping.
            var savePeriodMs = configuration.GetValue("launcher:save-hash-map-period-ms", 5000);
            
            filesDownloader = new BundlesDownloader(logger, eventDispatcher, downloadThreads, downloadThreadsInGame, LocalHashMapFilename, RemoteHashMapFilename, savePeriodMs);
            filesDownloader.FileDownloadFailed += (message, ex) =>
            {
                // Скачивание не получилось, убиваем лаунчер
                App.OnError(message, ex, App.ErrorType.Fatal);
            };
        }

        public bool TryInitTcpHost(int port, string clientDirectory)
        {
            // Ports above 65535 are reported and also thrown to the caller, unlike the
            // other failures here, which return false.
            if (port > IPEndPoint.MaxPort)
            {
                // The exception passed to the error report and the one thrown are separate
                // instances with the same message.
                LogAndInvokeError("Bad Port value. Must be between 0 and 65535.", new ArgumentException("Invalid port value", nameof(port)));
                throw new ArgumentException("Invalid port value", nameof(port));
            }
            
            try
            {
                tcpHost = new TcpHost(filesDownloader, logger, port);
                tcpHost.ClientConnected += _ =>
                {
                    // The service is looked up on each connection, so it only has to be registered
                    // by the time a client connects.
                    var analyticsService = AvaloniaLocator.Current.GetService<AnalyticsService>();
                    analyticsService.TryReport("unity_connected");
                };
                tcpHost.Start();
                // The port read from tcpHost, not the argument, is logged here and saved below.
                logger.Info(string.Format("TCP connection started: {0}.", tcpHost.Port));
            }
            catch (Exception ex)
            {
                LogAndInvokeError(string.Format("TCP port {0} not available.", port), ex);
                return false;
            }

            // The file holds only the port number as text, for example "53012".
            var portPath = Path.Combine(clientDirectory, "port.txt");
            try
            {
                SavePortToFile(portPath, tcpHost.Port);
                logger.Info("TCP connection saved: \"" + portPath + "\"");
            }
            catch (Exception ex)
            {
                LogAndInvokeError("Can't save TCP port to \"" + portPath + "\"", ex);
                return false;
            }

            return true;
        }

        private static void SavePortToFile(string path, int port)
        {
            var dirPath = Path.GetDirectoryName(path);
            // WriteAllText does not create missing folders, so the directory is created first.
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            File.WriteAllText(path, port.ToString());
        }

        /// <summary>
        /// The client hash map is enqueued first and the bundles second, and only the bundles get
        /// criticalFilesUrl. Any failure, including an empty URL, is wrapped in DownloadInitError,
        /// reported as fatal and rethrown.
        /// </summary>
        public async Task TryInitClientAndBundlesDownload(string criticalFilesUrl, string clientUrl, string clientDirectory,
            string bundlesUrl, string bundlesDirectory)
        {
            try
            {
                // Empty strings also throw ArgumentNullException, so "" and null are treated
                // alike.
                if(string.IsNullOrEmpty(clientUrl))
                    throw new ArgumentNullException(nameof(clientUrl));
                if(string.IsNullOrEmpty(bundlesUrl))
                    throw new ArgumentNullException(nameof(bundlesUrl));
            
                await filesDownloader.EnqueueHashMapAsync(clientDirectory, clientUrl, string.Empty, DownloadOrder.First);
                await filesDownloader.EnqueueHashMapAsync(bundlesDirectory, bundlesUrl, criticalFilesUrl, DownloadOrder.Second);
            }
            catch(Exception ex)
            {
                var error = new DownloadInitError(ex);
                LogAndInvokeError("Failed to init Enqueue HashMap.", error);
                throw error; 
            }
        }

        public async Task InitUpdaterDownload(string updaterDir, string updaterUrl)
        {
            try
            {
                // Clearing first drops any client or bundle queues already set up, so only the
                // updater is enqueued.
                filesDownloader.ClearQueuesAndHashMaps();
                await filesDownloader.EnqueueHashMapAsync(updaterDir, updaterUrl, string.Empty, DownloadOrder.First);
            }
            catch (Exception ex)
            {
                var error = new DownloadInitError(ex);
                LogAndInvokeError("Failed to download updater.", error);
                throw error;
            }
        }

        public void AssignDownloadCancellationToken(CancellationToken cancellationToken)
        {
            filesDownloader.AssignDownloadCancellationToken(cancellationToken);
        }

        public void Clear()
        {
            filesDownloader.ClearQueuesAndHashMaps();
        }

        public async Task Start()
        {
            // The null check skips the UI-thread hop when nobody is subscribed. Handlers run on
            // the UI thread and finish before StartDownload is called.
            if (Initialized != null)
                await Dispatcher.UIThread.InvokeAsync(() => { Initialized?.Invoke(filesDownloader); });
            filesDownloader.StartDownload();
        }
        
        public void OnStopDownload()
        {
            filesDownloader.OnStopDownload();
        }

        private void LogAndInvokeError(string message, Exception ex)
        {
            logger.Critical("DownloaderService: " + message, ex);
            // Error keeps only the latest failure.
            Error = ex;
            App.OnError(message, ex, App.ErrorType.Fatal);
        }
    }
}
