/*
 * Checks that a game can ask TcpHost for a file over a line-based TCP protocol. Each request is
 * answered with one line about that file, and a valid request raises the file's download order
 * above the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Downloader.Logging;
using Downloader.Sockets;
using Xunit;

namespace ZentaTro.Tests
{
    public class TcpHostTests
    {
        [Fact]
        public async Task GameAsksForAFileAndRaisesItsOrder()
        {
            using var server = new TestHttpServer();
            server.SetFile("bundles", "a.bin", "first");
            server.SetFile("bundles", "z.bin", "last");
            // One thread makes the download order visible in the started list.
            var downloader = new BundlesDownloader(new ConsoleLogger(), new ImmediateDispatcher(), 1, 1, "h2-hash.map", "hash.map", 100);
            var started = new List<string>();
            downloader.FileDownloadStarted += p => started.Add(p.path);
            await downloader.EnqueueHashMapAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), server.Url + "/bundles", "", DownloadOrder.Second);

            // Port 0 lets the system pick a free port, which is read back from host.Port.
            var host = new TcpHost(downloader, new ConsoleLogger(), 0);
            var connected = new TaskCompletionSource<bool>();
            host.ClientConnected += _ => connected.TrySetResult(true);
            host.Start();

            using var client = new TcpClient("127.0.0.1", host.Port);
            using var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };

            // The reply lists the path, status Missing, 0, the size 4 of "last", and the error
            // None.
            await writer.WriteLineAsync("z.bin,0");
            Assert.Equal("z.bin,Missing,0,4,None", await reader.ReadLineAsync());
            // A request without an order is a ClientError, and the size is reported as 0.
            await writer.WriteLineAsync("z.bin");
            Assert.Equal("z.bin,Missing,0,0,ClientError", await reader.ReadLineAsync());
            // An unknown path with a negative order is also a ClientError.
            await writer.WriteLineAsync("unknown.bin,-1");
            Assert.Equal("unknown.bin,Missing,0,0,ClientError", await reader.ReadLineAsync());
            Assert.True(await connected.Task);

            downloader.StartDownload();
            await downloader.DownloadTask;
            // z.bin starts before a.bin because the request gave it order 0.
            Assert.Equal(new[] { "z.bin", "a.bin" }, started);
        }
    }
}
