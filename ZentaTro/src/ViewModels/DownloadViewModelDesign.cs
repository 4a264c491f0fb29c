/*
 * Fakes download progress for the designer: a dispatcher timer advances TotalProgress, switches
 * from Downloading to ReadyToLaunch past 50 percent, and fills the byte count and file name from
 * it.
 */
using System;
using Downloader;
using Avalonia.Controls;
using Avalonia.Threading;

namespace ZentaTro.ViewModels
{
    internal class DownloadViewModelDesign : DownloadViewModel
    {
        public DownloadViewModelDesign()
        {
            EnterState(State.Initializing);
            StartDebugTimer();
        }

        private IDisposable StartDebugTimer()
        {
            var rnd = new Random();
            var interval = 0.2f;
            var totalBytes = 7110393856;
            var state = State.Initializing;
            return DispatcherTimer.Run(() =>
            {
                // rnd.Next(15, 25) yields 15 to 24, so each 0.2 s tick adds 3.0 to 4.8 percent;
                // once at 100 the next tick restarts at 0.
                var p = TotalProgress + rnd.Next(15, 25) * interval;
                if (p > 100f) p = 100;
                if (TotalProgress == 100f)
                    TotalProgress = 0f;
                else
                    TotalProgress = p;

                // EnterState runs only when the derived state changes, not on every tick.
                var s = TotalProgress > 50 ? State.ReadyToLaunch : State.Downloading;
                if (s != state)
                {
                    state = s;
                    EnterState(state);
                }

                var current = LerpPercent(0, totalBytes, TotalProgress);
                TotalAndRemaining = FormatCurrentProgressAndRemainig(current, totalBytes);
                CurrentFileName = TotalProgress <= 50 ? "abracadabra file.data" : "optional file.data";
                // Returning true keeps the timer running.
                return true;
            }, TimeSpan.FromSeconds(interval));
        }

        /// <summary>
        /// Example: 50 percent of 7110393856 bytes gives 3555196928.
        /// </summary>
        private static long LerpPercent(long from, long to, float percent) => 
            (long) ((to - from) * (percent / 100d));
    }
}
