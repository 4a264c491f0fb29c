using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Downloader.Threading;

namespace ZentaTro.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 at a free port that answers each request with the bytes stored
    /// under its path (404 otherwise) and keeps what it was sent.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();
        public ConcurrentQueue<(string path, string body)> Requests { get; } = new ConcurrentQueue<(string, string)>();
        private readonly ConcurrentDictionary<string, string> hashes = new ConcurrentDictionary<string, string>();
        public string Url { get; }

        public TestHttpServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Set(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Stores a file under set/path and rewrites set/hash.map from the set's files; a given hash
        /// stands in the hash map in place of the file's own.
        /// </summary>
        public void SetFile(string set, string path, string text, string hash = null)
        {
            Set($"/{set}/{path}", text);
            if (hash != null)
                hashes[$"/{set}/{path}"] = hash;
            WriteHashMap(set);
        }

        public void Remove(string set, string path)
        {
            Files.TryRemove($"/{set}/{path}", out _);
            WriteHashMap(set);
        }

        private void WriteHashMap(string set)
        {
            var temp = Path.GetTempFileName();
            var lines = Files.Where(x => x.Key.StartsWith($"/{set}/") && !x.Key.EndsWith("/hash.map")).Select(x =>
            {
                var relative = x.Key.Substring(set.Length + 2);
                File.WriteAllBytes(temp, x.Value);
                var hash = hashes.TryGetValue(x.Key, out var given) ? given : Downloader.Bundles.HashMapTool.CalculateHash(temp);
                return $"{Path.GetFileName(relative)},{relative},{hash},{x.Value.Length}";
            }).ToList();
            Set($"/{set}/hash.map", string.Join("\n", lines));
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                using var response = context.Response;
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Enqueue((context.Request.Url.AbsolutePath, await reader.ReadToEndAsync()));
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var bytes))
                    await response.OutputStream.WriteAsync(bytes);
                else
                    response.StatusCode = 404;
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Runs every action at once on the calling thread; repeated actions are not run.
    /// </summary>
    public class ImmediateDispatcher : IEventDispatcher
    {
        public void InvokeAsync(Action action) => action();
        public IDisposable InvokeRepeat(Func<bool> action, TimeSpan interval) => new MemoryStream();
    }
}

namespace ZentaTro.Tests
{
    public static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds, for ten seconds at most.
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Waited in vain for " + what);
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
