/*
 * Fetches text from file or web URLs and logs network diagnostics. DownloadStringAsync reads file
 * URIs straight from disk and uses WebClientWithTimeout for other URLs. DebugDumpMyIp uses it to
 * ask public services for the caller's external IP, trying them in turn until one answers.
 * DebugDumpDnsResolving logs the addresses a URL's host resolves to. The diagnostic methods log
 * failures instead of throwing them.
 */
using Downloader.Logging;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Downloader.Bundles
{
    public static class WebUtils
    {
        public static async Task<string> DownloadStringAsync(Uri url)
        {
            // File URIs skip the web client entirely, so local paths and remote URLs can be read
            // through the same call.
            if (url.IsFile)
            {
                string filePath = url.LocalPath;
                return await FileTool.ReadAllFileAsync(filePath);
            }

            using (var webClient = new WebClientWithTimeout() { Encoding = Encoding.UTF8 })
            {
                // Overrides the default of 10 seconds: each request and the whole download are
                // each limited to 20 seconds.
                webClient.TimeoutMs = 20000;
                return await webClient.DownloadStringTaskAsync(url);
            }
        }

        public static async Task DebugDumpMyIp(ILogger logger)
        {
            // The first service is listed twice, so it gets two tries before the others.
            var thirdPartyUrlsForTries = new List<string>
            {
                "https://api.myip.com",
                "https://api.myip.com",
                "http://api.ipify.org",
                "http://icanhazip.com"
            };

            int triesMax = thirdPartyUrlsForTries.Count;

            for (int tryNumber = 1; tryNumber <= triesMax; tryNumber++)
            {
                string url = thirdPartyUrlsForTries[tryNumber - 1];
                try
                {
                    string response = await DownloadStringAsync(new Uri(url));
                    logger.Info("DebugDumpMyIp: url = " + url + "; response = " + response);
                    // Stops at the first service that answers; if all four fail, only warnings are
                    // logged and nothing is thrown.
                    break;
                }
                catch (Exception ex)
                {
                    logger.Warning("DebugDumpMyIp: Failed get url = " + url, ex);

                    // Waits 2 seconds between failed tries, but not after the last one.
                    if (tryNumber != triesMax)
                        await Task.Delay(2000);
                }
            }
        }

        public static void DebugDumpDnsResolving(Uri url, ILogger logger)
        {
            var sb = new StringBuilder(512);
            var domainName = url.Host;
            sb.AppendLine("DebugDumpDnsResolving domainName = " + domainName);

            try
            {
                // Resolves synchronously and blocks the calling thread until the lookup completes
                // or fails.
                IPHostEntry addresses = Dns.GetHostEntry(domainName);

                foreach (IPAddress ip in addresses.AddressList)
                {
                    sb.AppendLine(ip.ToString());
                }
            }
            catch (Exception ex)
            {
                // A lookup failure is written into the same message, so one Debug entry always
                // holds either the addresses or the error.
                sb.AppendLine("Exception = " + ex);
            }

            logger.Debug(sb.ToString());
        }
    }
}
