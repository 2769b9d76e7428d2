/*
 * Base class that ensures the Dispose(bool) override runs at most once, whether disposal comes
 * from Dispose, the finalizer, or both racing.
 */
using System;
using System.Threading;

namespace Quabelix.Util
{
    public abstract class ThreadSafeDisposable : IDisposable
    {
        private int disposed;

        ~ThreadSafeDisposable()
        {
            if (this.TrySetDisposed())
            {
                this.Dispose(disposing: false);
            }
        }
        
        public void Dispose()
        {
            if (this.TrySetDisposed())
            {
                this.Dispose(disposing: true);
                // Only the call that actually disposed the object suppresses finalization.
                GC.SuppressFinalize(this);
            }
        }

        protected abstract void Dispose(bool disposing);
        
        /// <summary>
        /// CompareExchange swaps 0 to 1 atomically, so only the first caller, the one that saw 0,
        /// gets true.
        /// </summary>
        private bool TrySetDisposed() => Interlocked.CompareExchange(ref this.disposed, value: 1, comparand: 0) == 0;
    }
}
