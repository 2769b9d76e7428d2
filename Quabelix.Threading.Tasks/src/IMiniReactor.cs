/*
 * Declares a contract for running synchronous or asynchronous work, either fire-and-forget or
 * awaited for its result, and for reporting tasks with unhandled exceptions through an event.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public interface IMiniReactor
    {
        event EventHandler<UnhandledTaskExceptionEventArgs> UnhandledTaskException;

        void HandleTaskContinuation(Task task);

        Task RunAndAwaitAsync(Action action);

        Task<TResult> RunAndAwaitAsync<TResult>(Func<TResult> action);

        Task RunAndAwaitAsync(Func<Task> action);

        Task<TResult> RunAndAwaitAsync<TResult>(Func<Task<TResult>> action);

        void Run(Action action);

        void Run(Func<Task> action);
    }
}
