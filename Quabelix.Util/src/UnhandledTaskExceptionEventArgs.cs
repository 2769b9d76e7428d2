/*
 * Carries the faulted task to UnhandledTaskException handlers, which can read the failure from
 * Task.Exception.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public sealed class UnhandledTaskExceptionEventArgs : EventArgs
    {
        public UnhandledTaskExceptionEventArgs(Task task)
        {
            this.Task = task;
        }

        public Task Task { get; }
    }
}
