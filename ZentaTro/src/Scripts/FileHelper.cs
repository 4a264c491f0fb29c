/*
 * Opens a readable stream for a resource given as a remote URL, an embedded "resm:" URI, a "file:"
 * URI or a plain path; remote resources are first downloaded to a temp file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;

namespace ZentaTro.Scripts
{
    public static class FileHelper
    {
        /// <summary>
        /// FileMode.Create overwrites any file already at path.
        /// </summary>
        public static async Task DownloadFile(string uri, string path)
        {
            using var httpClient = new HttpClient();

            using var requestStream = await httpClient.GetStreamAsync(uri);

            using var fileStream = new FileStream(path, FileMode.Create);
            await requestStream.CopyToAsync(fileStream);
        }

        /// <summary>
        /// tempPath is set only for remote sources; the caller owns the stream and must delete that
        /// temp file after disposing it, as GetArticleImage does.
        /// </summary>
        public static async Task<(Stream, string tempPath)> OpenFile(string uri)
        {
            if (UrlHelper.IsRemote(uri))
            {
                var tempPath = Path.GetTempFileName();
                await DownloadFile(uri, tempPath);
                var file = new FileStream(tempPath, FileMode.Open);
                return (file, tempPath);
            }
            else if (uri.StartsWith("resm:"))
            {
                var assets = AvaloniaLocator.Current.GetService<IAssetLoader>();
                return (assets.Open(new Uri(uri)), null);
            }
            else if (uri.StartsWith("file:"))
            {
                var path = new Uri(uri).LocalPath;
                return (new FileStream(path, FileMode.Open, FileAccess.Read), null);
            }
            else
            {
                // Anything else is read as a local file path, relative to the working directory if
                // not rooted.
                return (new FileStream(uri, FileMode.Open, FileAccess.Read), null);
            }
        }
    }
}
