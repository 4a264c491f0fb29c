/*
 * Interface for queueing actions and repeating a bool-returning action at an interval.
 */
using System;

namespace Downloader.Threading
{
    public interface IEventDispatcher
    {
        void InvokeAsync(Action action);
        IDisposable InvokeRepeat(Func<bool> action, TimeSpan interval);
    }
}
