/*
 * Parses a text list that maps file paths, or patterns with one asterisk, to integer orders, and
 * looks up the order for a given path. File paths, file URIs and HTTP URLs are all turned into a
 * stream for ReadFromStreamAsync. It splits each ASCII line on commas, skips blank and "//" lines,
 * and sorts each entry into either an exact path or a prefix/suffix wildcard. A lookup tries the
 * exact path first, then the first wildcard that matches, then the caller's default. Instances
 * come only from the stream parser or the Empty singleton, because the constructor is private.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Downloader.Logging;

namespace Downloader.Bundles.Data
{
    public class DownloadOrderFile
    {
        public const char ColumnSeparator = ',';

        /// <summary>
        /// Exact path to order; an exact match always wins over any wildcard.
        /// </summary>
        public readonly Dictionary<string, int> fileOrders;
        /// <summary>
        /// Patterns paired by index with wildcardOrders, so wildcards[i] has the order
        /// wildcardOrders[i].
        /// </summary>
        public readonly Wildcard[] wildcards;
        /// <summary>
        /// Highest order read, starting from 0, so it is never negative even if every line holds a
        /// negative order.
        /// </summary>
        public readonly int MaxOrder;
        private readonly int[] wildcardOrders;
        
        public static DownloadOrderFile Empty { get; } = new DownloadOrderFile(
            new Dictionary<string, int>(),
            Array.Empty<Wildcard>(),
            Array.Empty<int>(),
            0);

        private DownloadOrderFile(
            Dictionary<string, int> fileOrders, 
            Wildcard[] wildcards,
            int[] wildcardOrders,
            int maxOrder)
        {
            this.fileOrders = fileOrders;
            this.wildcards = wildcards;
            this.wildcardOrders = wildcardOrders;
            this.MaxOrder = maxOrder;
        }

        public int GetOrderForFileOrDefault(string path, int defaultOrder)
        {
            if (fileOrders.TryGetValue(path, out var order))
                return order;

            int wildcardIndex = -1;
            // When several patterns match, the one earliest in the array wins.
            for (int i = 0; i < wildcards.Length; i++)
            {
                var wildcard = wildcards[i];
                if ((String.IsNullOrEmpty(wildcard.start) || path.StartsWith(wildcard.start, StringComparison.Ordinal)) &&
                    (String.IsNullOrEmpty(wildcard.end) || path.EndsWith(wildcard.end, StringComparison.Ordinal)))
                {
                    wildcardIndex = i;
                    break;
                }
            }

            if (wildcardIndex > -1)
                return wildcardOrders[wildcardIndex];
            
            return defaultOrder;
        }

        public static async Task<DownloadOrderFile> ReadFromFileAsync(string path, int defaultOrder, ILogger logger)
        {
            using (FileStream reader = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return await ReadFromStreamAsync(reader, defaultOrder, logger);
            }
        }

        public static async Task<DownloadOrderFile> ReadFromUriAsync(Uri uri, int defaultOrder, ILogger logger)
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                // file: URIs are read from disk through LocalPath instead of through HttpClient.
                if (uri.Scheme == Uri.UriSchemeFile)
                {
                    string filePath = uri.LocalPath;
                    using (var fileStream = System.IO.File.OpenRead(filePath))
                    {
                        return await ReadFromStreamAsync(fileStream, defaultOrder, logger);
                    }
                }

                var response = await client.GetAsync(uri);
                // A non-success status throws here, so an HTTP error never yields an empty order
                // file.
                response.EnsureSuccessStatusCode();
                Stream responseStream = await response.Content.ReadAsStreamAsync();
                return await ReadFromStreamAsync(responseStream, defaultOrder, logger);
            }
        }
        
        public static async Task<DownloadOrderFile> ReadFromStreamAsync(Stream stream, int defaultOrder, ILogger logger)
        {
            Dictionary<string, int> fileOrders = new Dictionary<string, int>();
            Dictionary<Wildcard, int> wildcardOrders = new Dictionary<Wildcard, int>();
            int maxOrder = 0;
            
            // ASCII decoding turns any byte above 127 into '?', so such paths are stored with '?'
            // in them.
            using (var reader = new StreamReader(stream, System.Text.Encoding.ASCII))
            {
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync();
                    // Empty fields are dropped, so "a.bin,,3" gives ["a.bin","3"] with order 3.
                    // Columns after the second are ignored.
                    var columns = line.Split(new[] { ColumnSeparator }, StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length == 0)
                        continue;
                    
                    // Comment
                    if (columns[0].StartsWith("//", StringComparison.Ordinal))
                        continue;
                    
                    // A missing second column silently takes defaultOrder. TryParse sets order to
                    // 0 when it fails, so the reset below is needed to keep the default.
                    int order = defaultOrder;
                    if(columns.Length > 1)
                        if (!Int32.TryParse(columns[1], out order))
                        {
                            order = defaultOrder;
                            logger.Warning($"Failed to parse order in line '{line}'. Taken {defaultOrder}");
                        }
                    // Default orders also count toward MaxOrder.
                    if (order > maxOrder)
                        maxOrder = order;
                    
                    string pathColumn = columns[0];
                    // Only the first asterisk splits the pattern. "a*b*c" gives start "a" and end
                    // "b*c", and the second asterisk is matched literally.
                    int indexOfAsterisk = pathColumn.IndexOf('*');
                    if (indexOfAsterisk == -1)  // no wildcard
                    {
                        // A repeated path takes the order from its last line.
                        fileOrders[pathColumn] = order;
                    }
                    else if (indexOfAsterisk == 0) // only ending defined: *.mp4, wildcard.start == null
                    {
                        // A lone "*" gives an empty end, which matches every path.
                        var wildcard = new Wildcard()
                        {
                            start = null,
                            end = pathColumn.Substring(1, pathColumn.Length - 1)
                        };
                        // The default struct equality compares start and end, so a repeated
                        // pattern overwrites its earlier order.
                        wildcardOrders[wildcard] = order;
                    }
                    else if (indexOfAsterisk == pathColumn.Length - 1) // only start defined: path/*
                    {
                        var wildcard = new Wildcard()
                        {
                            start = pathColumn.Substring(0, pathColumn.Length - 1),
                            end = null
                        };
                        wildcardOrders[wildcard] = order;
                    }
                    else // path/*.mp4
                    {
                        var wildcard = new Wildcard()
                        {
                            start = pathColumn.Substring(0, indexOfAsterisk),
                            end = pathColumn.Substring(indexOfAsterisk+1, pathColumn.Length - (indexOfAsterisk+1))
                        };
                        wildcardOrders[wildcard] = order;
                    }
                }
            }
            // A Dictionary's Keys and Values enumerate in the same order, which keeps the two
            // arrays aligned by index.
            return new DownloadOrderFile(fileOrders, wildcardOrders.Keys.ToArray(), wildcardOrders.Values.ToArray(), maxOrder);
        }
        
        public struct Wildcard
        {
            public string start;
            public string end;

            /// <summary>
            /// Both parts are empty, so this pattern would match any path in
            /// GetOrderForFileOrDefault.
            /// </summary>
            public static Wildcard Empty { get; } = new Wildcard()
            {
                start = String.Empty,
                end = String.Empty
            };

            public override int GetHashCode()
            {
                var startHash = String.IsNullOrEmpty(start) ? 0 : start.GetHashCode();
                var endHash = String.IsNullOrEmpty(end) ? 0 : end.GetHashCode();
                // (x << 5) + x equals 33 * x, mixing the start hash before XOR with the end hash.
                // Null and empty parts both hash to 0.
                return ((startHash << 5) + startHash) ^ endHash;
            }
        }
    }
}
