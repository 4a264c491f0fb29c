/*
 * Drives the bundle downloader end to end against a local test HTTP server that serves files and
 * their hash map under /client. CreateDownloader subscribes to the started, failed,
 * critical-finished and all-finished events, and each handler appends a tag to a shared list under
 * a lock. DownloadAsync uses the order the downloader needs: EnqueueHashMapAsync, then
 * StartDownload, then awaiting DownloadTask. Each test downloads into its own temp folder, and
 * Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Downloader.Bundles.Exceptions;
using Downloader.Logging;
using Xunit;

namespace ZentaTro.Tests
{
    public class BundlesDownloaderTests : IDisposable
    {
        private readonly TestHttpServer server = new TestHttpServer();
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<string> events = new List<string>();

        private BundlesDownloader CreateDownloader(int threads = 2)
        {
            // The threads argument limits parallel downloads. h2-hash.map is the local hash map,
            // which is written into the target folder, where the asserts read it.
            var downloader = new BundlesDownloader(new ConsoleLogger(), new ImmediateDispatcher(), threads, 1, "h2-hash.map", "hash.map", 100);
            downloader.FileDownloadStarted += p => { lock (events) events.Add("started " + p.path); };
            downloader.FileDownloadFailed += (path, ex) => { lock (events) events.Add($"failed {path} {ex.GetType().Name}"); };
            downloader.CriticalOrderFinished += () => { lock (events) events.Add("critical"); };
            downloader.AllFilesFinished += () => { lock (events) events.Add("all"); };
            return downloader;
        }

        private async Task<BundlesDownloader> DownloadAsync(string orderUrl = "", int threads = 2)
        {
            var downloader = CreateDownloader(threads);
            // An empty order URL means no order file is used, so every file gets
            // DownloadOrder.Second.
            await downloader.EnqueueHashMapAsync(directory, server.Url + "/client", orderUrl, DownloadOrder.Second);
            downloader.StartDownload();
            await downloader.DownloadTask;
            return downloader;
        }

        [Fact]
        public async Task FreshFolderDownloadsEveryFileAndThenFindsNothingToDo()
        {
            server.SetFile("client", "a.txt", "first file");
            server.SetFile("client", "data/b.bin", "second file");

            var downloader = await DownloadAsync();

            Assert.Equal("first file", File.ReadAllText(Path.Combine(directory, "a.txt")));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(directory, "data/b.bin")));
            // 21 bytes is the 10 bytes of "first file" plus the 11 bytes of "second file".
            Assert.Equal(21, downloader.TotalBytes);
            Assert.Equal(21, downloader.CompletedBytes);
            Assert.True(downloader.IsFinished && downloader.AnyFileChanged);
            Assert.Contains("all", events);
            Assert.Contains("data/b.bin", File.ReadAllText(Path.Combine(directory, "h2-hash.map")));
            // An unknown path gives an empty progress instead of throwing.
            Assert.Equal("a.txt", downloader.GetFileProgress("a.txt").path);
            Assert.True(downloader.GetFileProgress("nothing").IsEmpty());

            // The folder is now up to date, so re-enqueueing finds zero bytes. A run with nothing
            // to do still raises critical and then all.
            downloader.ClearQueuesAndHashMaps();
            await downloader.EnqueueHashMapAsync(directory, server.Url + "/client", "", DownloadOrder.Second);
            Assert.Equal(0, downloader.TotalBytes);
            events.Clear();
            downloader.StartDownload();
            await downloader.DownloadTask;
            Assert.Equal(new[] { "critical", "all" }, events);
        }

        [Fact]
        public async Task OutdatedFileIsReplacedAndFileDeletedOnHostIsRemoved()
        {
            server.SetFile("client", "a.txt", "old");
            server.SetFile("client", "b.txt", "gone soon");
            // The first run writes both files and the local hash map that the second run compares
            // against.
            await DownloadAsync();

            server.SetFile("client", "a.txt", "new content");
            server.Remove("client", "b.txt");
            var downloader = await DownloadAsync();

            Assert.Equal("new content", File.ReadAllText(Path.Combine(directory, "a.txt")));
            Assert.False(File.Exists(Path.Combine(directory, "b.txt")));
            Assert.DoesNotContain("b.txt", File.ReadAllText(Path.Combine(directory, "h2-hash.map")));
            // Only the replaced file counts: "new content" is 11 bytes, and removing b.txt adds
            // nothing.
            Assert.Equal(11, downloader.TotalBytes);
        }

        [Fact]
        public async Task WrongHashEndsInFileDownloadFailed()
        {
            // The hash announced by the server does not match the content.
            server.SetFile("client", "a.txt", "content", hash: "00000000");

            var downloader = await DownloadAsync();

            // A hash mismatch ends in ErrorFinal. The all event is never raised, IsFinished stays
            // false, and no file is left at the target path.
            Assert.Contains("failed a.txt HashMismatchException", events);
            Assert.DoesNotContain("all", events);
            Assert.False(downloader.IsFinished);
            Assert.Equal(FileStatus.ErrorFinal, downloader.GetFileProgress("a.txt").status);
            Assert.False(File.Exists(Path.Combine(directory, "a.txt")));
        }

        [Fact]
        public async Task CriticalFilesFinishFirst()
        {
            server.SetFile("client", "a.txt", "optional");
            server.SetFile("client", "z/critical.txt", "critical");
            server.Set("/order.txt", "// critical\nz/*,0\n");

            // One thread makes the events strictly sequential. The critical event fires after
            // z/critical.txt finishes and before a.txt starts.
            var downloader = await DownloadAsync(server.Url + "/order.txt", threads: 1);

            Assert.Equal(new[] { "started z/critical.txt", "critical", "started a.txt", "all" }, events);
            Assert.True(downloader.IsCriticalOrderFinished);
        }

        [Fact]
        public async Task AnyUpdateComparesTheLocalHashMapWithTheRemoteOne()
        {
            server.SetFile("client", "a.txt", "content");
            var downloader = CreateDownloader();
            // The folder has no local hash map yet, so the remote map counts as an update. After a
            // full download the two maps match.
            Assert.True(await downloader.AnyUpdate(directory, "h2-hash.map", server.Url + "/client"));

            await DownloadAsync();

            Assert.False(await downloader.AnyUpdate(directory, "h2-hash.map", server.Url + "/client"));
        }

        public void Dispose() => server.Dispose();
    }
}
