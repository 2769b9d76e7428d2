/*
 * Temporarily replaces the current thread's SynchronizationContext and restores the previous one
 * on dispose, for use in a using block on one thread. Both constructors record the creating thread
 * and the context current at that moment. The constructor that takes a context then installs it,
 * even when that context is null.
 */
using System;
using System.Globalization;
using System.Threading;


namespace Quabelix.Threading.Tasks
{
    public sealed class SynchronizationContextScope : IDisposable
    {
        public SynchronizationContextScope(SynchronizationContext syncContext)
            : this()
        {
            SynchronizationContext.SetSynchronizationContext(syncContext);
        }

        public SynchronizationContextScope()
        {
            thread = Thread.CurrentThread;
            prevSyncContext = SynchronizationContext.Current;
        }

        public void Dispose()
        {
            // Contexts are per thread, so restoring from another thread would change the wrong
            // thread; doing so is refused.
            if (Thread.CurrentThread != thread)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} object must be disposed on the thread where it was created.", nameof(SynchronizationContextScope)));
            }

            if (SynchronizationContext.Current != prevSyncContext)
            {
                SynchronizationContext.SetSynchronizationContext(prevSyncContext);
            }
        }

        private readonly Thread thread;
        private readonly SynchronizationContext prevSyncContext;
    }
}
