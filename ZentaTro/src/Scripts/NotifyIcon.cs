/*
 * Wraps an Avalonia tray icon that starts hidden; CreateOrUpdate shows it, Remove hides it, and
 * clicks are forwarded as MouseButtonUp.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Downloader.Logging;

namespace ZentaTro.Scripts
{
    /// <summary>
    /// The tray icon shown while the game runs, on Avalonia's TrayIcon.
    /// </summary>
    public class NotifyIcon : IDisposable
    {
        private readonly TrayIcon trayIcon;
        private readonly ILogger logger;

        public event Action MouseButtonUp;

        public NotifyIcon(System.Drawing.Icon icon, string tooltip, ILogger logger)
        {
            this.logger = logger;
            // The System.Drawing icon is saved to memory and rewound so that WindowIcon reads it
            // from the first byte.
            using var stream = new MemoryStream();
            icon.Save(stream);
            stream.Position = 0;
            trayIcon = new TrayIcon { Icon = new WindowIcon(stream), ToolTipText = tooltip, IsVisible = false };
            // The event is read on each click, so handlers attached after construction still fire.
            trayIcon.Clicked += (s, e) => MouseButtonUp?.Invoke();
        }

        public void CreateOrUpdate()
        {
            logger.Debug("NotifyIcon: shown.");
            trayIcon.IsVisible = true;
        }

        public void Remove()
        {
            logger.Debug("NotifyIcon: hidden.");
            trayIcon.IsVisible = false;
        }

        public void Dispose()
        {
            trayIcon.Dispose();
        }
    }
}
