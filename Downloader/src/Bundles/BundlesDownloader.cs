/*
 * Turns each enqueued pair of local and remote hash maps into per-file work items, then runs a
 * fixed pool of workers that keep taking the lowest-order queued file, download it with retries
 * and mark it valid. The queue, the in-progress list and the hash maps are shared under queueLock,
 * while byte totals use Interlocked. Files must be enqueued before StartDownload to be picked up,
 * and AssignDownloadCancellationToken must run before both for its token to apply.
 * DownloadAllAsync saves changed maps periodically while workers run, and raises the finish events
 * from the resulting file states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Downloader.Bundles.Data;
using Downloader.Bundles.Exceptions;
using Downloader.Logging;
using Downloader.Threading;

namespace Downloader.Bundles
{
    /// <summary>
    /// Downloads the files of one or more hash maps: each queued file is fetched from its map's url
    /// by several workers, lowest order first, checked for length and CRC-32C, and moved over its
    /// target. The local hash map of every directory records the files that are valid on disk.
    /// Events are raised through the event dispatcher.
    /// </summary>
    public class BundlesDownloader
    {
        /// <summary>
        /// A file gets this many attempts in all: failures on tries 1 and 2 wait RetryDelayMs and
        /// retry, and a failure on try 3 marks the file ErrorFinal.
        /// </summary>
        private const int MaxTries = 3;
        private const int RetryDelayMs = 1000;

        private readonly ILogger logger;
        private readonly IEventDispatcher eventDispatcher;
        /// <summary>
        /// Number of workers started per download; maxThreads starts at this value and can only
        /// reduce it, since no further workers are ever started.
        /// </summary>
        private readonly int downloadThreads;
        /// <summary>
        /// Worker cap applied by ChangeThreadsCountOnInGame; a value above downloadThreads starts
        /// no extra workers.
        /// </summary>
        private readonly int downloadThreadsInGame;
        private readonly string localHashMapFilename;
        private readonly string remoteHashMapFilename;
        private readonly int savePeriodMs;

        /// <summary>
        /// Guards queue, hashMaps and inProgress, and the status checks that read across them.
        /// </summary>
        private readonly object queueLock = new object();
        private readonly List<HashMap> hashMaps = new List<HashMap>();
        /// <summary>
        /// Files waiting to download, each with the map whose save flag it sets; an entry is
        /// removed when a worker takes it and is never re-added.
        /// </summary>
        private readonly List<(HashMap map, DownloadProgressInternal file)> queue = new List<(HashMap, DownloadProgressInternal)>();
        /// <summary>
        /// Files a worker has taken and not yet finished; CheckCriticalOrderFinished counts them as
        /// pending.
        /// </summary>
        private readonly List<DownloadProgressInternal> inProgress = new List<DownloadProgressInternal>();
        private readonly List<(float updatesPerSecond, Action<DownloadProgress> callback)> progressSubscriptions = new List<(float, Action<DownloadProgress>)>();
        private readonly List<IDisposable> progressTimers = new List<IDisposable>();

        /// <summary>
        /// Linked into the source of every StartDownload and used when comparing hash maps at
        /// enqueue time; the default None never cancels.
        /// </summary>
        private CancellationToken assignedToken = CancellationToken.None;
        /// <summary>
        /// Replaced on each StartDownload, so OnStopDownload cancels only the current or last run.
        /// </summary>
        private CancellationTokenSource stopSource = new CancellationTokenSource();
        /// <summary>
        /// Workers whose index is at or above this value exit after their current file.
        /// </summary>
        private volatile int maxThreads;
        private volatile bool isDownloading;
        /// <summary>
        /// Snapshot of the most recently started file, which is what progress subscribers receive.
        /// </summary>
        private DownloadProgress lastProgress = DownloadProgress.Empty;
        /// <summary>
        /// Sum of the sizes of queued files; completedBytes grows per chunk read and drops back by
        /// a file's partial bytes when an attempt fails.
        /// </summary>
        private long totalBytes;
        private long completedBytes;

        public event Action<string, Exception> FileDownloadFailed;
        public event Action<DownloadProgress> FileDownloadStarted;
        public event Action<DownloadProgress> FileDownloadFinished;
        public event Action CriticalOrderFinished;
        public event Action AllFilesFinished;

        public Task DownloadTask { get; private set; }
        public long TotalBytes => Interlocked.Read(ref totalBytes);
        public long CompletedBytes => Interlocked.Read(ref completedBytes);
        public bool AnyFileChanged { get; private set; }
        public bool IsCriticalOrderFinished { get; private set; }
        public bool IsFinished { get; private set; }

        public BundlesDownloader(ILogger logger, IEventDispatcher eventDispatcher, int downloadThreads, int downloadThreadsInGame,
            string localHashMapFilename, string remoteHashMapFilename, int savePeriodMs)
        {
            this.logger = logger;
            this.eventDispatcher = eventDispatcher;
            this.downloadThreads = downloadThreads;
            this.downloadThreadsInGame = downloadThreadsInGame;
            this.localHashMapFilename = localHashMapFilename;
            this.remoteHashMapFilename = remoteHashMapFilename;
            this.savePeriodMs = savePeriodMs;
            maxThreads = downloadThreads;
        }

        public async Task EnqueueHashMapAsync(string directory, string url, string downloadOrderUrl, DownloadOrder order)
        {
            var (localHashMap, remoteHashMap) = await ReadHashMapsAsync(directory, localHashMapFilename, url);
            // Without a download order url every file takes the given order; otherwise the order
            // file can override it per path.
            var orderFile = string.IsNullOrEmpty(downloadOrderUrl)
                ? DownloadOrderFile.Empty
                : await DownloadOrderFile.ReadFromUriAsync(new Uri(downloadOrderUrl), (int)order, logger);

            var map = new HashMap
            {
                Items = new Dictionary<string, DownloadProgressInternal>(),
                FilesDirectory = directory,
                LocalHashMapPath = Path.Combine(directory, localHashMapFilename),
                RemoteUrl = url,
                DownloadOrderUrl = downloadOrderUrl
            };

            int queued = 0;
            // Uses assignedToken, so only a token assigned before this call can cancel the
            // comparison.
            foreach (var file in HashMapTool.CompareHashMaps(directory, localHashMap, remoteHashMap, assignedToken))
            {
                file.order = (DownloadOrder)orderFile.GetOrderForFileOrDefault(file.path, (int)order);
                file.directory = directory;
                file.remoteHost = url;
                switch (file.status)
                {
                    // Missing, outdated and unknown files are queued, recorded in Items and
                    // counted in TotalBytes.
                    case FileStatus.Missing:
                    case FileStatus.Outdated:
                    case FileStatus.UnknownInLocal:
                        map.Items[file.path] = file;
                        lock (queueLock)
                            queue.Add((map, file));
                        Interlocked.Add(ref totalBytes, file.totalBytes);
                        queued++;
                        break;
                    // Valid files are only recorded, so they stay in the saved local hash map.
                    case FileStatus.ValidInLocal:
                        map.Items[file.path] = file;
                        break;
                    // Removed from disk and left out of Items; NeedSaveToFile makes the next save
                    // drop the file from the local hash map.
                    case FileStatus.DeletedOnHost:
                        logger.Info($"BundlesDownloader: deleting '{file.path}', it was deleted on the host.");
                        FileTool.DeleteFileOrEmptyDirectory(Path.Combine(directory, file.path));
                        AnyFileChanged = true;
                        map.NeedSaveToFile = true;
                        break;
                }
            }

            // The map joins hashMaps only after its files are queued; from here on FindFile and
            // the finish checks can see it.
            lock (queueLock)
                hashMaps.Add(map);
            logger.Info($"BundlesDownloader: {url} into '{directory}': {map.Items.Count} files, {queued} to download.");
        }

        public void ClearQueuesAndHashMaps()
        {
            // Leaves inProgress, running workers and the stop source alone; it only resets what a
            // fresh round of enqueuing needs.
            lock (queueLock)
            {
                queue.Clear();
                hashMaps.Clear();
            }
            Interlocked.Exchange(ref totalBytes, 0);
            Interlocked.Exchange(ref completedBytes, 0);
            AnyFileChanged = false;
            IsCriticalOrderFinished = false;
            IsFinished = false;
        }

        public void AssignDownloadCancellationToken(CancellationToken cancellationToken)
        {
            assignedToken = cancellationToken;
        }

        public void OnStopDownload()
        {
            // Workers notice this between files, and an in-flight download stops through the same
            // token.
            stopSource.Cancel();
        }

        public void ChangeThreadsCountOnInGame()
        {
            // Workers are neither re-created nor added: with 4 threads and 1 in game, only worker
            // 0 takes new files once the others finish their current one.
            maxThreads = downloadThreadsInGame;
        }

        public void StartDownload()
        {
            // Linked so that both OnStopDownload and the assigned token stop this run.
            stopSource = CancellationTokenSource.CreateLinkedTokenSource(assignedToken);
            // Set before the timers start so their first ticks already report progress.
            isDownloading = true;
            StartProgressTimers();
            DownloadTask = Task.Run(() => DownloadAllAsync(stopSource.Token));
        }

        public async Task<bool> AnyUpdate(string directory, string localHashMapFileName, string url)
        {
            // Compares without enqueuing anything; the result is true when any file's status is
            // not ValidInLocal, deleted-on-host files included.
            var (localHashMap, remoteHashMap) = await ReadHashMapsAsync(directory, localHashMapFileName, url);
            return HashMapTool.CompareHashMaps(directory, localHashMap, remoteHashMap, CancellationToken.None)
                .Any(x => x.status != FileStatus.ValidInLocal);
        }

        public void SubscribeProgress(float updatesPerSecond, Action<DownloadProgress> callback)
        {
            // Kept for later runs: if no download is running, the timer starts at the next
            // StartDownload.
            lock (progressSubscriptions)
            {
                progressSubscriptions.Add((updatesPerSecond, callback));
                if (isDownloading)
                    StartProgressTimer(updatesPerSecond, callback);
            }
        }

        public DownloadProgress GetFileProgress(string path)
        {
            // Maps are searched in enqueue order and the first map holding the path wins; an
            // unknown path gives DownloadProgress.Empty.
            var file = FindFile(path);
            return file != null ? file.AsPublicStruct() : DownloadProgress.Empty;
        }

        public void ChangeFileOrder(string path, DownloadOrder order)
        {
            // Only moves a queued file to an earlier order: a file at order 3 asked for 1 becomes
            // 1, asked for 5 stays 3; files already taken by a worker are not affected.
            if (order == DownloadOrder.DontChange)
                return;
            lock (queueLock)
            {
                foreach (var (_, file) in queue.Where(x => x.file.path == path && order < x.file.order))
                {
                    logger.Debug($"BundlesDownloader: '{path}' moved from order {(int)file.order} to {(int)order}.");
                    file.order = order;
                }
            }
        }

        /// <summary>
        /// The local hash map file in directory (empty when there is none yet) and the remote one at url.
        /// </summary>
        private async Task<(string local, string remote)> ReadHashMapsAsync(string directory, string localHashMapFileName, string url)
        {
            // The remote file name comes from the constructor while the local one is the caller's,
            // so AnyUpdate can check a different local file name.
            var remote = await WebUtils.DownloadStringAsync(Settings.CombineUrl(url, remoteHashMapFilename));
            var localPath = Path.Combine(directory, localHashMapFileName);
            return (File.Exists(localPath) ? await FileTool.ReadAllFileAsync(localPath) : string.Empty, remote);
        }

        private DownloadProgressInternal FindFile(string path)
        {
            lock (queueLock)
                return hashMaps.Select(x => x.Items.TryGetValue(path, out var file) ? file : null).FirstOrDefault(x => x != null);
        }

        private async Task DownloadAllAsync(CancellationToken ct)
        {
            logger.Info($"BundlesDownloader: download started, {TotalBytes} bytes in {queue.Count} files.");
            // Run once up front so that a download with no critical files raises
            // CriticalOrderFinished at once.
            CheckCriticalOrderFinished();

            // Starts downloadThreads workers even if maxThreads was lowered; workers above the cap
            // exit immediately.
            var workers = Task.WhenAll(Enumerable.Range(0, downloadThreads).Select(i => Task.Run(() => WorkerLoopAsync(i, ct))));
            while (!workers.IsCompleted)
            {
                // Wakes every savePeriodMs or when all workers end, writing changed hash maps each
                // time.
                await Task.WhenAny(workers, Task.Delay(savePeriodMs));
                SaveHashMaps();
            }

            isDownloading = false;
            // A last save after all workers stopped records the final file states.
            SaveHashMaps();

            bool allValid;
            lock (queueLock)
                allValid = queue.Count == 0 && hashMaps.All(m => m.Items.Values.All(f => f.status == FileStatus.ValidInLocal));
            // A stop or a failure leaves IsFinished false and raises no AllFilesFinished.
            if (ct.IsCancellationRequested || !allValid)
            {
                logger.Info("BundlesDownloader: download stopped before all files were done.");
                return;
            }

            logger.Info("BundlesDownloader: all files finished.");
            IsFinished = true;
            eventDispatcher.InvokeAsync(() => AllFilesFinished?.Invoke());
        }

        private async Task WorkerLoopAsync(int index, CancellationToken ct)
        {
            // Checked only before each file, so a stop request or a lowered cap takes effect once
            // the current file ends.
            while (!ct.IsCancellationRequested && index < maxThreads)
            {
                HashMap map;
                DownloadProgressInternal file;
                lock (queueLock)
                {
                    // A worker exits as soon as the queue is empty even if others are still
                    // downloading; files enqueued after all workers exit wait for the next
                    // StartDownload.
                    if (queue.Count == 0)
                        return;
                    // Picks the lowest order; on equal orders the earlier entry is kept, so files
                    // of one order go in queue order.
                    var next = queue.Aggregate((a, b) => b.file.order < a.file.order ? b : a);
                    queue.Remove(next);
                    (map, file) = next;
                    inProgress.Add(file);
                }

                await DownloadFileWithRetriesAsync(map, file, ct);

                lock (queueLock)
                    inProgress.Remove(file);
                // Rechecked after every file, whether it succeeded, failed or was stopped.
                CheckCriticalOrderFinished();
            }
        }

        private async Task DownloadFileWithRetriesAsync(HashMap map, DownloadProgressInternal file, CancellationToken ct)
        {
            var localPath = Path.Combine(file.directory, file.path);
            var uri = Settings.CombineUrl(file.remoteHost, file.path);
            lastProgress = file.AsPublicStruct();
            eventDispatcher.InvokeAsync(() => FileDownloadStarted?.Invoke(file.AsPublicStruct()));

            while (true)
            {
                // tries lives on the file, so it counts every attempt of this run.
                file.tries++;
                try
                {
                    await DownloadFileAsync(file, localPath, uri, ct);
                    // Reached only after DownloadFileAsync returned, which means length and hash
                    // matched and the target was replaced.
                    file.localHash = file.remoteHash;
                    file.status = FileStatus.ValidInLocal;
                    file.error = null;
                    map.NeedSaveToFile = true;
                    AnyFileChanged = true;
                    eventDispatcher.InvokeAsync(() => FileDownloadFinished?.Invoke(file.AsPublicStruct()));
                    return;
                }
                catch (Exception ex)
                {
                    // Undoes this attempt's bytes so a retry does not count them twice: 40 of 100
                    // bytes read and then a failure takes 40 off CompletedBytes.
                    Interlocked.Add(ref completedBytes, -file.completedBytes);
                    file.completedBytes = 0;
                    // A stop is not an error: the status stays as it was, no failed event is
                    // raised and the file does not go back into the queue.
                    if (ct.IsCancellationRequested)
                    {
                        logger.Debug($"BundlesDownloader: '{file.path}' stopped.");
                        return;
                    }

                    if (file.tries < MaxTries)
                    {
                        logger.Warning($"BundlesDownloader: try {file.tries} of '{file.path}' from {uri} failed.", ex);
                        await Task.Delay(RetryDelayMs);
                        continue;
                    }

                    // Check failures and replace conflicts are passed on as they are; other errors
                    // are wrapped as disk full or as a general download failure carrying the path,
                    // uri and try count.
                    Exception error = ex is HashMismatchException || ex is LengthMismatchException || ex is FileConflictException
                        ? ex
                        : FileTool.IsDiskFullException(ex)
                            ? new DiskFullException(localPath, uri, file.tries, ex)
                            : new DownloadFailedException(localPath, uri, file.tries, ex);
                    logger.Error($"BundlesDownloader: '{file.path}' failed after {file.tries} tries.", error);
                    // An ErrorFinal file blocks CriticalOrderFinished when it is critical, and in
                    // every case keeps the whole download from finishing.
                    file.status = FileStatus.ErrorFinal;
                    file.error = error;
                    eventDispatcher.InvokeAsync(() => FileDownloadFailed?.Invoke(file.path, error));
                    return;
                }
            }
        }

        /// <summary>
        /// Downloads into a temporary file beside the target, checks it and moves it over the target.
        /// </summary>
        private async Task DownloadFileAsync(DownloadProgressInternal file, string localPath, Uri uri, CancellationToken ct)
        {
            // Writing beside the target keeps the old file intact until a fully checked download
            // replaces it.
            var tempPath = localPath + ".tmp";
            // The full path is resolved first so a relative target inside subfolders still gets
            // its directory created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath)));
            try
            {
                // Cancelling ct calls CancelAsync on the client, and the same token is passed to
                // each read and write.
                using (var client = new WebClientWithTimeout())
                using (ct.Register(client.CancelAsync))
                using (var input = await client.OpenReadTaskAsync(uri))
                using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, ct);
                        // The per-file and total counts move together so a failed attempt can
                        // subtract exactly what it added.
                        file.completedBytes += read;
                        Interlocked.Add(ref completedBytes, read);
                    }
                }

                // Length is checked before hashing, so a short or long file fails without being
                // read again for the hash.
                if (FileTool.FileLength(tempPath) != file.totalBytes)
                    throw new LengthMismatchException(file.path);
                if (HashMapTool.CalculateHash(tempPath) != file.remoteHash)
                    throw new HashMismatchException(file.path);

                try
                {
                    // Overwrites an existing target; any failure here becomes
                    // FileConflictException, which the retry loop keeps as it is.
                    File.Move(tempPath, localPath, true);
                }
                catch (Exception ex)
                {
                    throw new FileConflictException($"Failed to replace '{localPath}'.", localPath, ex);
                }
            }
            finally
            {
                // Runs on every outcome; after a successful move the temp file is gone, so only
                // failed attempts leave one to delete.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        private void CheckCriticalOrderFinished()
        {
            // Once set, the flag is cleared only by ClearQueuesAndHashMaps; the check is repeated
            // under the lock so that only one caller raises the event.
            if (IsCriticalOrderFinished)
                return;
            lock (queueLock)
            {
                if (IsCriticalOrderFinished)
                    return;
                // Pending while a file of Critical order or lower is queued, downloading or failed
                // finally, so a critical file in ErrorFinal blocks the event for the rest of the
                // run.
                bool pending = queue.Any(x => x.file.order <= DownloadOrder.Critical)
                               || inProgress.Any(x => x.order <= DownloadOrder.Critical)
                               || hashMaps.Any(m => m.Items.Values.Any(f => f.order <= DownloadOrder.Critical && f.status == FileStatus.ErrorFinal));
                if (pending)
                    return;
                IsCriticalOrderFinished = true;
            }
            logger.Info("BundlesDownloader: critical files finished.");
            eventDispatcher.InvokeAsync(() => CriticalOrderFinished?.Invoke());
        }

        private void SaveHashMaps()
        {
            HashMap[] maps;
            // Maps to save are copied under the lock so that the file writes happen outside it.
            lock (queueLock)
                maps = hashMaps.Where(x => x.NeedSaveToFile).ToArray();

            foreach (var map in maps)
            {
                try
                {
                    lock (map.SaveFileLock)
                    {
                        // Cleared before writing, so a file that finishes during the write sets it
                        // again and is saved next period; if the write fails, the flag stays
                        // cleared until another change.
                        map.NeedSaveToFile = false;
                        var text = new StringBuilder();
                        // Only valid files are written, so a failed or unfinished file is left out
                        // of the local hash map.
                        foreach (var file in map.Items.Values.Where(x => x.status == FileStatus.ValidInLocal).ToArray())
                            HashMapTool.AppendLineForSaveFile(file, text);
                        Directory.CreateDirectory(Path.GetFullPath(map.FilesDirectory));
                        File.WriteAllText(map.LocalHashMapPath, text.ToString());
                    }
                }
                catch (Exception ex)
                {
                    var error = new SaveHashMapToFileException(ex);
                    logger.Error($"BundlesDownloader: failed to save '{map.LocalHashMapPath}'.", error);
                    eventDispatcher.InvokeAsync(() => FileDownloadFailed?.Invoke(map.LocalHashMapPath, error));
                }
            }
        }

        private void StartProgressTimers()
        {
            lock (progressSubscriptions)
            {
                // Timers from an earlier run are disposed so that each subscription has one timer
                // per run.
                foreach (var timer in progressTimers)
                    timer?.Dispose();
                progressTimers.Clear();
                foreach (var (updatesPerSecond, callback) in progressSubscriptions)
                    StartProgressTimer(updatesPerSecond, callback);
            }
        }

        /// <summary>
        /// The period is 1 / updatesPerSecond seconds: 4 gives 0.25 s, while 0 gives infinity,
        /// which TimeSpan.FromSeconds rejects with OverflowException.
        /// </summary>
        private void StartProgressTimer(float updatesPerSecond, Action<DownloadProgress> callback)
        {
            // The repeated function returns false while no download runs or no bytes are queued,
            // and true after passing lastProgress on.
            progressTimers.Add(eventDispatcher.InvokeRepeat(() =>
            {
                if (!isDownloading || TotalBytes == 0)
                    return false;
                callback(lastProgress);
                return true;
            }, TimeSpan.FromSeconds(1 / updatesPerSecond)));
        }
    }
}
