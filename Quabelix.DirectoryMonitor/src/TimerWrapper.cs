/*
 * Adapts System.Timers.Timer to ITimer. AutoReset makes Elapsed fire every interval milliseconds
 * until Stop, and the event accessors subscribe handlers directly on the inner timer.
 */
using System.Timers;

namespace Quabelix.DirectoryMonitor
{
    public sealed class TimerWrapper : ITimer
    {
        private readonly Timer timer;

        public TimerWrapper(double interval)
        {
            timer = new Timer(interval)
            {
                AutoReset = true
            };
        }

        public event ElapsedEventHandler Elapsed
        {
            add => timer.Elapsed += value;
            remove => timer.Elapsed -= value;
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        public void Start() => timer.Start();
        public void Stop() => timer.Stop();
    }
}
