using System;
using System.IO;
using System.Linq;

namespace Downloader.Bundles
{
    public static class Settings
    {
        public static Uri CombineUrl(params string[] parts)
        {
            var partsNotNullOrEmpty = parts.Where(x => !string.IsNullOrEmpty(x));
            string combinedUrl = Path.Combine(partsNotNullOrEmpty.ToArray()).Replace('\\', '/');
            return new Uri(combinedUrl);
        }
    }
}
