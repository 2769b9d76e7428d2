/*
 * Funnels every action through one action queue obtained from the factory at construction, so a
 * reactor's actions are handled by that single queue. The async overloads hand back the queue's
 * task unchanged. The SerializeAction overloads discard that task and instead attach a
 * continuation that raises UnhandledTaskException if the task faults. HandleTaskContinuation lets
 * callers attach the same fault reporting to tasks produced elsewhere.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public class MiniReactor : IMiniReactor
    {
        private readonly ISerializedActionQueue actionQueue;

        public MiniReactor(ISerializedActionQueueFactory actionQueueFactory)
        {
            this.actionQueue = actionQueueFactory.Create();
        }

        public event EventHandler<UnhandledTaskExceptionEventArgs> UnhandledTaskException;

        public void HandleTaskContinuation(Task task)
        {
            AddUnhandledTaskExceptionContinuation(task);
        }

        public Task SerializeActionAsync(Action action)
        {
            return this.actionQueue.InvokeActionAsync(action);
        }

        public Task<TResult> SerializeActionAsync<TResult>(Func<TResult> action)
        {
            return this.actionQueue.InvokeActionAsync(action);
        }

        public Task SerializeActionAsync(Func<Task> action)
        {
            return this.actionQueue.InvokeActionAsync(action);
        }

        public Task<TResult> SerializeActionAsync<TResult>(Func<Task<TResult>> action)
        {
            return this.actionQueue.InvokeActionAsync(action);
        }

        public void SerializeAction(Action action)
        {
            var task = SerializeActionAsync(action);
            AddUnhandledTaskExceptionContinuation(task);
        }

        public void SerializeAction(Func<Task> action)
        {
            var task = SerializeActionAsync(action);
            AddUnhandledTaskExceptionContinuation(task);
        }

        /// <summary>
        /// The continuation runs only for a faulted task, because NotOnRanToCompletion and
        /// NotOnCanceled exclude the other two end states. ExecuteSynchronously runs the handler
        /// inline where the task completes. When no handler is subscribed, the null-conditional
        /// call simply skips the event.
        /// </summary>
        private void AddUnhandledTaskExceptionContinuation(Task task)
        {
            task.ContinueWith(
                t => {
                    this.UnhandledTaskException?.Invoke(this, new UnhandledTaskExceptionEventArgs(t));
                },
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach
                | TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
