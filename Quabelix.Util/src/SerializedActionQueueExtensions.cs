/*
 * Adapts synchronous and task-returning delegates to the queue's single Func<Task<TResult>> entry
 * point, so every overload ends up as one queued message. A null action throws before anything is
 * queued. Overloads without a token pass CancellationToken.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public static class SerializedActionQueueExtensions
    {
        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Action action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // A plain Action becomes a Func<object> that returns null, which then goes through the
            // Func<TResult> overload below.
            return InvokeActionAsync<object>(
                actionQueue,
                () => {
                    action();
                    return null;
                },
                cancellationToken);
        }

        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<TResult> action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // The delegate runs on the queue, not here, and an exception it throws is caught by
            // the queue's wrapper. It therefore faults the returned task rather than escaping to
            // the caller.
            return actionQueue.InvokeActionAsync(
                () => {
                    var result = action();
                    return Task.FromResult(result);
                },
                cancellationToken);
        }

        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Func<Task> action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return actionQueue.InvokeActionAsync(
                () => {
                    // The inner task is chained with CancellationToken.None, so once the action
                    // has started only its own task decides the result; the outer token still
                    // applies up to that start. The wrapper returns tcs.Task, so the queue waits
                    // for the action's whole task before running the next one.
                    var tcs = new TaskCompletionSource<object>();
                    action.InvokeAndChainResultToTaskCompletionSource(tcs, CancellationToken.None);
                    return tcs.Task;
                },
                cancellationToken);
        }

        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Action action)
        {
            return actionQueue.InvokeActionAsync(action, CancellationToken.None);
        }

        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<TResult> action)
        {
            return actionQueue.InvokeActionAsync(action, CancellationToken.None);
        }

        public static Task InvokeActionAsync(this ISerializedActionQueue actionQueue, Func<Task> action)
        {
            return actionQueue.InvokeActionAsync(action, CancellationToken.None);
        }

        public static Task<TResult> InvokeActionAsync<TResult>(this ISerializedActionQueue actionQueue, Func<Task<TResult>> action)
        {
            return actionQueue.InvokeActionAsync(action, CancellationToken.None);
        }
    }
}
