/*
 * WebClient that applies one timeout both to each underlying HTTP request and to the whole string
 * download or upload task.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace Downloader.Bundles
{
    public class WebClientWithTimeout : WebClient
    {
        public int TimeoutMs { get; set; } = 10000;

        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest webRequest = base.GetWebRequest(uri);

            // Timeout limits the wait for a response and ReadWriteTimeout limits each stream read
            // or write; the cast works only for HTTP or HTTPS requests.
            webRequest.Timeout = TimeoutMs;
            ((HttpWebRequest)webRequest).ReadWriteTimeout = TimeoutMs;

            return webRequest;
        }

        /// <summary>
        /// Declared with new, so the overall timeout applies only when called through this type,
        /// not through a WebClient reference.
        /// </summary>
        public new async Task<string> DownloadStringTaskAsync(Uri address)
        {
            return await RunWithTimeout(base.DownloadStringTaskAsync(address));
        }

        public new async Task<string> UploadStringTaskAsync(string address, string data)
        {
            return await RunWithTimeout(base.UploadStringTaskAsync(address, data));
        }

        private async Task<T> RunWithTimeout<T>(Task<T> task)
        {
            // Races the transfer against a delay of TimeoutMs; if the delay finishes first,
            // CancelAsync aborts the request before TimeoutException is thrown.
            if (task == await Task.WhenAny(task, Task.Delay(TimeoutMs)))
            {
                return await task;
            }

            CancelAsync();
            throw new TimeoutException();
        }
    }
}
