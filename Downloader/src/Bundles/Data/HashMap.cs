/*
 * Per-file download state: a status enum, a mutable internal progress record that can copy itself
 * and produce a public snapshot struct, order enums, and a HashMap container of records keyed by
 * string, along with its directory, URLs, save flag and lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Downloader.Bundles.Data
{
    public enum FileStatus
    {
        Missing,
        Outdated,
        ValidInTemp,
        ValidInLocal,
        NotHashed,
        NeedDeleteInTemp,
        DeletedOnHost,
        DeletedOnHostThenLocally,
        UnknownInLocal,
        ErrorFinal
    }
    
    internal class DownloadProgressInternal
    {
        public DownloadProgressInternal() {}
        /// <summary>
        /// The copy gets its own field values, but reference fields such as error still point to
        /// the same objects.
        /// </summary>
        public DownloadProgressInternal(DownloadProgressInternal other)
        {
            UpdateFrom(other);
        }

        public long nextRetryMinTimeMs = 0;
        public bool isDownloadStartedInPast = false;
        
        public string path;
        public string localHash;
        public string remoteHash;
        public long completedBytes;
        public long totalBytes;
        public FileStatus status;
        public Exception error;
        public DownloadOrder order;
        public string directory;
        public string remoteHost;
        public int tries = 0;

        /// <summary>
        /// Copies every field, including retry timing and tries. A field added to the class but not
        /// here is lost in copies.
        /// </summary>
        public void UpdateFrom(DownloadProgressInternal other)
        {
            path = other.path;
            localHash = other.localHash;
            remoteHash = other.remoteHash;
            completedBytes = other.completedBytes;
            totalBytes = other.totalBytes;
            status = other.status;
            error = other.error;
            nextRetryMinTimeMs = other.nextRetryMinTimeMs;
            isDownloadStartedInPast = other.isDownloadStartedInPast;
            order = other.order;
            tries = other.tries;
            directory = other.directory;
            remoteHost = other.remoteHost;
        }

        /// <summary>
        /// Exposes only path, byte counts and status. Hashes, error, order and retry state stay
        /// internal.
        /// </summary>
        public DownloadProgress AsPublicStruct() => new DownloadProgress()
        {
            path = path,
            completedBytes = completedBytes,
            totalBytes = totalBytes,
            status = status
        };
    }

    public enum DownloadOrder
    {
        /// <summary>
        /// -1 lies outside the Critical (0) and HighPriority (1) range. First and Second are
        /// aliases for those same values.
        /// </summary>
        DontChange = -1,
        Critical,
        HighPriority,
        First = Critical,
        Second = HighPriority
    }
    
    public struct DownloadProgress
    {
        public string path;
        public long completedBytes;
        public long totalBytes;
        public FileStatus status;

        /// <summary>
        /// The default Empty has a null path, so this returns true for it.
        /// </summary>
        public bool IsEmpty()
        {
            return String.IsNullOrEmpty(path);
        }
        
        public static readonly DownloadProgress Empty;
    }
    
    internal class HashMap
    {
        public Dictionary<string, DownloadProgressInternal> Items { get; set; }
        public string FilesDirectory { get; set; }
        public string LocalHashMapPath { get; set; }
        /// <summary>
        /// Volatile, so a write from one thread is seen by readers on other threads without taking
        /// the lock.
        /// </summary>
        public volatile bool NeedSaveToFile = false;
        /// <summary>
        /// Readonly, so every caller that locks on it uses the same instance.
        /// </summary>
        public readonly object SaveFileLock = new object();
        public string RemoteUrl { get; set; }
        public string DownloadOrderUrl { get; set; }
    }
}
