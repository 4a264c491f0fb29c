/*
 * Parses and compares hash maps, which are text lines of "name,path,hash,size" with "//" comment
 * lines, and computes CRC32C file hashes. CompareHashMaps indexes the local map, then streams one
 * status record per remote entry by checking the local map and the disk under a base directory,
 * and finally reports files that the remote map no longer lists. AppendLineForSaveFile writes
 * lines in the same four-field layout that SplitRecords and ParseHashMapFromStream read back.
 * Paths that resolve outside the base directory are dropped before any file is touched.
 */
using Downloader.Bundles.Data;
using Force.Crc32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader.Bundles
{
    public static class HashMapTool
    {
        /// <summary>
        /// One parsed hash map line; size is the expected file length in bytes.
        /// </summary>
        public class HashMapRecord
        {
            public string name;
            public string path;
            public string hash;
            public long size;
        }

        //------------------------------------------------------------------------------

        internal static void AppendLineForSaveFile(DownloadProgressInternal progress, StringBuilder stringBuilder)
        {
            // Writes name, path, hash and completedBytes in the field order the parsers expect,
            // ending the line with CRLF; the size field records the bytes completed so far.
            stringBuilder.Append(Path.GetFileName(progress.path));
            stringBuilder.Append(',');
            stringBuilder.Append(progress.path);
            stringBuilder.Append(',');
            stringBuilder.Append(progress.localHash);
            stringBuilder.Append(',');
            stringBuilder.Append(progress.completedBytes);
            stringBuilder.Append("\r\n");
        }

        /// <summary>
        /// Runs lazily as an iterator: nothing is read or checked until the caller enumerates, and
        /// the local map is fully indexed before the first remote result is yielded.
        /// </summary>
        internal static IEnumerable<DownloadProgressInternal> CompareHashMaps(string fileDirectory, string localHashMap, string remoteHashMap, CancellationToken ct)
        {
            // Hash map paths are relative and are resolved against fileDirectory for every disk
            // check.
            string GetLocalPath(string path) => Path.Combine(fileDirectory, path);

            var localHashes = new Dictionary<string, HashMapRecord>();
            foreach (var hashRecord in SplitRecords(localHashMap))
            {
                // Cancellation ends the enumeration quietly instead of throwing, so a caller sees
                // a shorter sequence.
                if (ct.IsCancellationRequested)
                    yield break;

                if (!IsInsideDirectory(fileDirectory, hashRecord.path))
                    continue;

                // With duplicate paths the first record wins and later ones are ignored.
                if (!localHashes.ContainsKey(hashRecord.path))
                    localHashes.Add(hashRecord.path, hashRecord);
            }

            var remoteHashes = new Dictionary<string, HashMapRecord>();
            foreach (var hashRecord in SplitRecords(remoteHashMap))
            {
                if (ct.IsCancellationRequested)
                    yield break;

                if (!IsInsideDirectory(fileDirectory, hashRecord.path))
                    continue;

                // Only the first record per path goes into the dictionary, but a result is still
                // yielded for every remote line, duplicates included.
                if (!remoteHashes.ContainsKey(hashRecord.path))
                    remoteHashes.Add(hashRecord.path, hashRecord);

                var fileResult = new DownloadProgressInternal()
                {
                    path = hashRecord.path,
                    remoteHash = hashRecord.hash,
                    totalBytes = hashRecord.size
                };

                // Only existence is checked here; the file's real length and hash are never read,
                // so trust rests on the local map.
                bool localFileExists = File.Exists(GetLocalPath(hashRecord.path));

                if (localHashes.TryGetValue(hashRecord.path, out HashMapRecord localHash))
                {
                    // Both must match: a remote entry with hash "ab12cd34" and size 1024 is valid
                    // only if the local entry has exactly that hash and 1024.
                    bool correctHashAndLength = localHash.hash == hashRecord.hash && localHash.size == hashRecord.size;

                    if (!localFileExists)
                    {
                        // A record in the local map does not count when the file itself is gone.
                        fileResult.status = FileStatus.Missing;
                    }
                    else
                    {
                        if (correctHashAndLength)
                        {
                            fileResult.localHash = localHash.hash;
                            // A valid file counts as fully downloaded: totalBytes 1024 gives
                            // completedBytes 1024.
                            fileResult.status = FileStatus.ValidInLocal;
                            fileResult.completedBytes = fileResult.totalBytes;
                        }
                        else
                        {
                            fileResult.localHash = localHash.hash;
                            // The old local hash is kept and completedBytes stays at its default
                            // of 0.
                            fileResult.status = FileStatus.Outdated;
                        }
                    }
                }
                else
                {
                    // With no local record, an existing file cannot be verified and is reported as
                    // unknown rather than overwritten as missing.
                    fileResult.status = localFileExists ? FileStatus.UnknownInLocal : FileStatus.Missing;
                }

                yield return fileResult;
            }

            // report local files that were deleted from the remote host hash map
            foreach (string localHashPath in localHashes.Keys)
            {
                if (ct.IsCancellationRequested)
                    yield break;

                // Reports local entries the remote map dropped, only while the file still exists
                // on disk.
                if (!remoteHashes.Keys.Contains(localHashPath) && File.Exists(GetLocalPath(localHashPath)))
                {
                    var localHash = localHashes[localHashPath];
                    // Byte counts come from the actual file on disk, not from the size stored in
                    // the local map.
                    var fileInfo = new FileInfo(GetLocalPath(localHashPath));

                    yield return new DownloadProgressInternal()
                    {
                        path = localHash.path,
                        localHash = localHash.hash,
                        completedBytes = fileInfo.Length,
                        totalBytes = fileInfo.Length,
                        status = FileStatus.DeletedOnHost
                    };
                }
            }
        }

        /// <summary>
        /// Guards against paths that leave the base directory, such as "../x" or an absolute path,
        /// by comparing full paths.
        /// </summary>
        private static bool IsInsideDirectory(string fileDirectory, string path)
        {
            try
            {
                // An empty or null base means the current working directory.
                string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(fileDirectory) ? "." : fileDirectory);
                // The trailing separator stops a sibling with a longer name from passing: base
                // "C:\data\" does not prefix "C:\data2\f.bin", though "C:\data" would.
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDirectory += Path.DirectorySeparatorChar;

                string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, path));
                // The comparison is ordinal, so it is case-sensitive even on file systems that are
                // not.
                return fullPath.StartsWith(baseDirectory, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Any resolution error, such as invalid path characters, counts as outside, so the
                // record is skipped.
                return false;
            }
        }

        private static IEnumerable<HashMapRecord> SplitRecords(string hashMap)
        {
            const char recordSeparator = ',';
            var recordStringSeparators = new char[] { '\r', '\n' };

            // Splitting on both CR and LF with empty entries removed accepts CRLF and LF line
            // endings alike.
            string[] hashRecords = hashMap.Split(recordStringSeparators, StringSplitOptions.RemoveEmptyEntries);

            foreach (string hashRecord in hashRecords)
            {
                if (hashRecord.StartsWith("//")) // skip comments
                    continue;

                // Lines without a comma are skipped; fields are taken by position and extra ones
                // are ignored, but fewer than four fields or a non-numeric size throws.
                if (hashRecord.Contains(recordSeparator))
                {
                    string[] parts = hashRecord.Split(recordSeparator);

                    yield return new HashMapRecord()
                    {
                        name = parts[0],
                        path = parts[1],
                        hash = parts[2],
                        size = long.Parse(parts[3])
                    };
                }
            }
        }

        /// <summary>
        /// Returns the CRC32C of the file's contents as lowercase hex, two characters per checksum
        /// byte.
        /// </summary>
        public static string CalculateHash(string filePath)
        {
            string strResult = string.Empty;
            var hasher = new Crc32CAlgorithm();

            // File.Open with only FileMode.Open asks for read-write access and no sharing, so it
            // throws if the file is read-only or held open elsewhere.
            using (FileStream stream = File.Open(filePath, FileMode.Open))
            {
                var checksumByteArray = hasher.ComputeHash(stream);
                foreach (byte b in checksumByteArray)
                    strResult += b.ToString("x2").ToLower();
            }

            return strResult;
        }

        /// <summary>
        /// Builds a dictionary keyed by the path field, keeping the first record for duplicate
        /// paths; disposing the reader also disposes the given stream.
        /// </summary>
        public static async Task<Dictionary<string, HashMapRecord>> ParseHashMapFromStream(Stream hashMapStream)
        {
            var hashMap = new Dictionary<string, HashMapRecord>();

            using (var streamReader = new StreamReader(hashMapStream))
            {
                while (!streamReader.EndOfStream)
                {
                    string line = await streamReader.ReadLineAsync();

                    if (line.StartsWith("//"))
                        continue;    // skip comments

                    // Blank lines have no comma and are skipped here too, but a short line or a
                    // bad size throws as in SplitRecords.
                    if (!line.Contains(","))
                        continue;    // skip invalid lines

                    var parts = line.Split(',');

                    string filePath = parts[1];
                    if (!hashMap.ContainsKey(filePath))
                    {
                        hashMap.Add(filePath, new HashMapRecord()
                        {
                            name = parts[0],
                            path = parts[1],
                            hash = parts[2],
                            size = long.Parse(parts[3])
                        });
                    }
                }
            }

            return hashMap;
        }
    }
}
