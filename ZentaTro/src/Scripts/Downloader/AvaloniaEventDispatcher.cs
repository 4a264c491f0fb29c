/*
 * Adapts the downloader's IEventDispatcher to Avalonia's UI thread. InvokeAsync queues an action
 * without waiting. InvokeRepeat synchronously creates a DispatcherTimer on the UI thread, which
 * repeats while the action returns true, and returns the timer's handle.
 */
using System;
using Avalonia.Threading;
using Downloader.Threading;

namespace ZentaTro.Scripts.Downloader
{
    class AvaloniaEventDispatcher : IEventDispatcher
    {
        public void InvokeAsync(Action action)
        {
            Dispatcher.UIThread.InvokeAsync(action);
        }

        public IDisposable InvokeRepeat(Func<bool> action, TimeSpan interval)
        {
            return Dispatcher.UIThread.Invoke(() => DispatcherTimer.Run(action, interval));
        }
    }
}
