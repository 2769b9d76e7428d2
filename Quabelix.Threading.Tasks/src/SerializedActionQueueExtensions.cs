/*
 * Adapts synchronous actions, value-returning functions and plain task-returning functions to
 * ISerializedActionQueue's single Func<Task<TResult>> entry point, so every shape of work uses the
 * same queueing and completion logic. The overloads without a token forward
 * CancellationToken.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public static class SerializedActionQueueExtensions
    {
        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Action action, CancellationToken cancellationToken)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // The action becomes a Func<object> that returns null, so it reuses the Func<TResult>
            // path; the returned task's result carries no meaning.
            return InvokeActionAsync<object>(
                actionQueue,
                () => {
                    action();
                    return null;
                },
                cancellationToken
            );
        }
        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<TResult> action, CancellationToken cancellationToken)
        {
            if (actionQueue == null) throw new ArgumentNullException(nameof(actionQueue));
            if (action == null) throw new ArgumentNullException(nameof(action));

            // Wrapping the value in an already completed task turns synchronous work into the
            // shape the queue expects. An exception from action escapes this lambda, and the
            // queue's chaining catches it and puts it on the returned task.
            return actionQueue.InvokeActionAsync(
                () => {
                    TResult actionResult = action();
                    return Task.FromResult(actionResult);
                },
                cancellationToken
            );
        }
        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Func<Task> action, CancellationToken cancellationToken)
        {
            if (actionQueue == null) throw new ArgumentNullException(nameof(actionQueue));
            if (action == null) throw new ArgumentNullException(nameof(action));

            return actionQueue.InvokeActionAsync(
                () => {
                    // A plain Task carries no result, so this source gives the queue a
                    // Task<object> that completes with null when action's task succeeds and takes
                    // over its fault or cancellation. The queue waits on tcs.Task, so the next
                    // queued action starts only after action's task ends.
                    var tcs = new TaskCompletionSource<object>();
                    // do not abort action even if cancellation token source is cancelled - keep the actionQueueState consistent
                    action
                        .InvokeAndChainResultToTaskCompletionSource(tcs, CancellationToken.None);

                    return tcs.Task;
                },
                cancellationToken
            );
        }

        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Action action)
        {
            return InvokeActionAsync(actionQueue, action, CancellationToken.None);
        }
        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<TResult> action)
        {
            return InvokeActionAsync(actionQueue, action, CancellationToken.None);
        }
        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Func<Task> action)
        {
            return InvokeActionAsync(actionQueue, action, CancellationToken.None);
        }
        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<Task<TResult>> action)
        {
            // This overload calls the interface method directly instead of forwarding to another
            // extension, so it checks the queue itself.
            if (actionQueue == null) throw new ArgumentNullException(nameof(actionQueue));
            return actionQueue.InvokeActionAsync(action, CancellationToken.None);
        }
    }
}
