/*
 * Contract for running actions through a reactor's queue, where the async overloads return the
 * action's task and the SerializeAction overloads return nothing.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public interface IMiniReactor
    {
        event EventHandler<UnhandledTaskExceptionEventArgs> UnhandledTaskException;

        void HandleTaskContinuation(Task task);

        Task SerializeActionAsync(Action action);

        Task<TResult> SerializeActionAsync<TResult>(Func<TResult> action);

        Task SerializeActionAsync(Func<Task> action);

        Task<TResult> SerializeActionAsync<TResult>(Func<Task<TResult>> action);

        /// <summary>
        /// Fire-and-forget: a failure surfaces only through the UnhandledTaskException event,
        /// because no task is returned.
        /// </summary>
        void SerializeAction(Action action);

        void SerializeAction(Func<Task> action);
    }
}
