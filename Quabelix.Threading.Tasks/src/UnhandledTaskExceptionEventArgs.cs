/*
 * Event data for IMiniReactor.UnhandledTaskException, holding whatever task was passed in, null
 * included.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public sealed class UnhandledTaskExceptionEventArgs : EventArgs
    {
        public UnhandledTaskExceptionEventArgs(Task task)
        {
            Task = task;
        }

        public Task Task { get; }
    }
}
