/*
 * URL helpers: a scheme check, replacing a query parameter through a case-insensitive regex, and
 * opening a URL in the system's default handler with per-OS fallbacks.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZentaTro.Scripts
{
    public static class UrlHelper
    {
        public static bool IsRemote(string uri)
        {
            return uri.StartsWith("http:") || uri.StartsWith("https:");
        }

        public static string ReplaceParameter(string url, string name, string value)
        {
            // name is used as a regex pattern as it stands. For example, ("x?a=1&b=2", "a", "9")
            // gives "x?a=9&b=2", ("x", "a", "9") gives "x?a=9", and ("x?b=2", "a", "9") gives
            // "x?b=2&a=9".
            var regex = new Regex("([?&])" + name + "=[^&]+", RegexOptions.IgnoreCase);
            if (regex.IsMatch(url))
            {
                return regex.Replace(url, "$1" + name + "=" + value);
            }

            return url.Contains("?") ? url + "&" + name + "=" + value : url + "?" + name + "=" + value;
        }

        public static void OpenUrl(string url)
        {
            try
            {
                // On .NET Core, UseShellExecute defaults to false, so starting a URL directly
                // throws, and the catch branches do the opening instead.
                Process.Start(url);
            }
            catch
            {
                // hack because of this: https://github.com/dotnet/corefx/issues/10361
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // cmd treats & as a command separator, so ^ escapes it and the whole URL
                    // reaches start.
                    url = url.Replace("&", "^&");
                    Process.Start(new ProcessStartInfo("cmd", $"/c start {url}") { CreateNoWindow = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
                else
                {
                    // On any other platform the original exception is rethrown to the caller.
                    throw;
                }
            }
        }
    }
}
