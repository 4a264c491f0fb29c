/*
 * Listens on loopback, starts one background task per accepted client and answers each text line
 * it reads with one line built by Answer. Answer first asks BundlesDownloader to move the file
 * earlier and then reads that file's progress, so one request both reprioritises and polls.
 * Clients are served concurrently and share one downloader, whose queue lock guards its state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Downloader.Logging;
using LauncherClients.Messages;
using DownloadOrder = Downloader.Bundles.Data.DownloadOrder;

namespace Downloader.Sockets
{
    /// <summary>
    /// The local TCP port the game talks to, on 127.0.0.1 only. Each request is one line
    /// "path,order" (order as DownloadOrder's number; -1 leaves it), answered by one line
    /// "path,status,completedBytes,totalBytes,error" with status as FileStatus's name and error as
    /// LauncherClientError's name.
    /// </summary>
    public class TcpHost
    {
        private readonly BundlesDownloader downloader;
        private readonly ILogger logger;
        private readonly int requestedPort;
        private TcpListener listener;

        public event Action<TcpClient> ClientConnected;

        public int Port { get; private set; }

        public TcpHost(BundlesDownloader downloader, ILogger logger, int port)
        {
            this.downloader = downloader;
            this.logger = logger;
            requestedPort = port;
        }

        public void Start()
        {
            // Port 0 lets the system pick a free port; Port then reports the one actually bound.
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The accept loop runs in the background, so Start returns as soon as the listener is
            // up.
            Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception ex)
                {
                    // Any accept error ends the loop, and no later client is accepted.
                    logger.Error("TcpHost: accept failed, no more clients.", ex);
                    return;
                }

                logger.Info($"TcpHost: client {client.Client.RemoteEndPoint} connected.");
                // Serving starts before the handler runs, so a failing handler never keeps the
                // client from being answered; a slow handler does delay accepting the next client.
                _ = Task.Run(() => ServeClientAsync(client));
                try
                {
                    ClientConnected?.Invoke(client);
                }
                catch (Exception ex)
                {
                    logger.Error("TcpHost: ClientConnected handler failed.", ex);
                }
            }
        }

        private async Task ServeClientAsync(TcpClient client)
        {
            var endPoint = client.Client.RemoteEndPoint;
            try
            {
                // UTF-8 without a BOM and "\n" endings, flushed after each line, so every answer
                // reaches the client at once as one plain line.
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                {
                    string line;
                    // Null means the client closed its side; answers go out in request order.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        logger.Debug($"TcpHost: {endPoint} asks '{line}'.");
                        await writer.WriteLineAsync(Answer(line));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warning($"TcpHost: client {endPoint} session failed.", ex);
            }

            logger.Info($"TcpHost: client {endPoint} left.");
        }

        private string Answer(string line)
        {
            // The last comma splits the line, so paths may contain commas: "a,b.bundle,2" gives
            // path "a,b.bundle" and order 2.
            var separator = line.LastIndexOf(',');
            var path = separator > 0 ? line.Substring(0, separator) : line;
            // No comma, a comma at the start, or a non-numeric order is answered with ClientError
            // and empty progress; for example, "x.bundle" echoes the whole line as the path.
            if (separator <= 0 || !int.TryParse(line.Substring(separator + 1), out var order))
                return Format(path, DownloadProgress.Empty, LauncherClientError.ClientError);

            try
            {
                // The order change runs before the progress read, so the answer already reflects
                // it; ChangeFileOrder decides which values have an effect.
                downloader.ChangeFileOrder(path, (DownloadOrder)order);
                var progress = downloader.GetFileProgress(path);
                // A path unknown to every enqueued map gives empty progress and ClientError.
                var error = progress.IsEmpty() ? LauncherClientError.ClientError
                    : progress.status == FileStatus.ErrorFinal ? LauncherClientError.FileDownloadFailed
                    : LauncherClientError.None;
                return Format(path, progress, error);
            }
            catch (Exception ex)
            {
                logger.Error($"TcpHost: failed to answer '{line}'.", ex);
                return Format(path, DownloadProgress.Empty, LauncherClientError.LauncherError);
            }
        }

        private static string Format(string path, DownloadProgress progress, LauncherClientError error) =>
            $"{path},{progress.status},{progress.completedBytes},{progress.totalBytes},{error}";
    }
}
