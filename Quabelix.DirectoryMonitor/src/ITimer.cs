/*
 * Abstraction of a repeating timer, so DirectoryPoller can take any Elapsed source.
 */
using System;
using System.Timers;

namespace Quabelix.DirectoryMonitor
{
    public interface ITimer : IDisposable
    {
        event ElapsedEventHandler Elapsed;

        void Start();
        void Stop();
    }
}
