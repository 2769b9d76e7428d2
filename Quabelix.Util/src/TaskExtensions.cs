/*
 * Copies the outcome of a task, or of a delegate that produces one, into a TaskCompletionSource,
 * whether that outcome is a result, a fault or a cancellation. Every public chaining method
 * validates its arguments and funnels into one private async routine. The void variants start that
 * routine and drop its task, so the TaskCompletionSource is the only place the outcome shows. The
 * AwaitWithTimeout methods pass the task, timeout and delay function to WrapTaskWithTimeoutAsync
 * and flatten its nested task.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// The TTaskResult : TResult constraint lets, for example, a Task&lt;string&gt; feed a
        /// TaskCompletionSource&lt;object&gt;; the cast in getTaskResult reads Result only after
        /// the task has run to completion.
        /// </summary>
        public static Task InvokeAndChainResultToTaskCompletionSourceAsync<TTaskResult, TResult>(this Func<Task<TTaskResult>> taskAction, TaskCompletionSource<TResult> tcs, CancellationToken cancellationToken = default)
            where TTaskResult : TResult
        {
            if (taskAction == null)
            {
                throw new ArgumentNullException(nameof(taskAction));
            }

            if (tcs == null)
            {
                throw new ArgumentNullException(nameof(tcs));
            }

            return InvokeAndChainResultToTaskCompletionSourceImplAsync(
                taskAction,
                tcs,
                task => ((Task<TTaskResult>)task).Result,
                cancellationToken);
        }

        /// <summary>
        /// Wraps the existing task in a delegate that returns it and passes no token, so the
        /// routine's pre-start cancellation check never fires.
        /// </summary>
        public static Task ChainToTaskCompletionSourceAsync<TTaskResult, TResult>(this Task<TTaskResult> task, TaskCompletionSource<TResult> tcs)
            where TTaskResult : TResult
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (tcs == null)
            {
                throw new ArgumentNullException(nameof(tcs));
            }

            return InvokeAndChainResultToTaskCompletionSourceAsync(() => task, tcs);
        }

        /// <summary>
        /// For a non-generic task, tcs receives default(TResult) on success, for example null for a
        /// TaskCompletionSource&lt;object&gt;.
        /// </summary>
        public static Task InvokeAndChainResultToTaskCompletionSourceAsync<TResult>(this Func<Task> taskAction, TaskCompletionSource<TResult> tcs, CancellationToken cancellationToken = default)
        {
            if (taskAction == null)
            {
                throw new ArgumentNullException(nameof(taskAction));
            }

            if (tcs == null)
            {
                throw new ArgumentNullException(nameof(tcs));
            }

            return InvokeAndChainResultToTaskCompletionSourceImplAsync(
                taskAction,
                tcs,
                _ => default(TResult),
                cancellationToken);
        }

        public static Task ChainToTaskCompletionSourceAsync<TResult>(this Task task, TaskCompletionSource<TResult> tcs)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (tcs == null)
            {
                throw new ArgumentNullException(nameof(tcs));
            }

            return InvokeAndChainResultToTaskCompletionSourceAsync(() => task, tcs);
        }

        /// <summary>
        /// Fire-and-forget form: the returned task is discarded, so the outcome is visible only
        /// through tcs.
        /// </summary>
        public static void InvokeAndChainResultToTaskCompletionSource<TTaskResult, TResult>(this Func<Task<TTaskResult>> taskAction, TaskCompletionSource<TResult> tcs, CancellationToken cancellationToken = default)
            where TTaskResult : TResult
        {
            InvokeAndChainResultToTaskCompletionSourceAsync(taskAction, tcs, cancellationToken);
        }

        public static void ChainToTaskCompletionSource<TTaskResult, TResult>(this Task<TTaskResult> task, TaskCompletionSource<TResult> tcs)
            where TTaskResult : TResult
        {
            ChainToTaskCompletionSourceAsync(task, tcs);
        }

        public static void InvokeAndChainResultToTaskCompletionSource<TResult>(this Func<Task> taskAction, TaskCompletionSource<TResult> tcs, CancellationToken cancellationToken = default)
        {
            InvokeAndChainResultToTaskCompletionSourceAsync(taskAction, tcs, cancellationToken);
        }

        public static void ChainToTaskCompletionSource<TResult>(this Task task, TaskCompletionSource<TResult> tcs)
        {
            ChainToTaskCompletionSourceAsync(task, tcs);
        }

        /// <summary>
        /// Without a delayTaskFunc, Task.Delay is used, which matches the (int, CancellationToken)
        /// signature. WrapTaskWithTimeoutAsync yields a task of a task, and Unwrap flattens it so
        /// the caller awaits a single task.
        /// </summary>
        public static Task AwaitWithTimeoutAsync(this Task task, int millisecondsTimeout = Timeout.Infinite, CancellationToken cancellationToken = default, Func<int, CancellationToken, Task> delayTaskFunc = null)
        {
            return WrapTaskWithTimeoutAsync(
                task,
                millisecondsTimeout,
                delayTaskFunc ?? Task.Delay,
                cancellationToken)
                .Unwrap();
        }

        public static Task<TResult> AwaitWithTimeoutAsync<TResult>(this Task<TResult> task, int millisecondsTimeout = Timeout.Infinite, CancellationToken cancellationToken = default, Func<int, CancellationToken, Task> delayTaskFunc = null)
        {
            return WrapTaskWithTimeoutAsync(
                task,
                millisecondsTimeout,
                delayTaskFunc ?? Task.Delay,
                cancellationToken)
                .Unwrap();
        }

        /// <summary>
        /// Order matters. A token that is already cancelled cancels tcs before the delegate is
        /// called, so the action never runs. A synchronous throw from the delegate, or a null task,
        /// each fault tcs. Otherwise the task is awaited and its final state is copied.
        /// </summary>
        private static async Task InvokeAndChainResultToTaskCompletionSourceImplAsync<TTaskResult, TResult>(Func<Task> taskAction, TaskCompletionSource<TResult> tcs, Func<Task, TTaskResult> getTaskResult, CancellationToken cancellationToken = default)
        where TTaskResult : TResult
        {
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            var task = default(Task);
            try
            {
                task = taskAction();
            }
            catch (Exception exc)
            {
                tcs.TrySetException(exc);
                return;
            }

            if (task == null)
            {
                try
                {
                    // Thrown and caught, not just constructed, so the exception that reaches tcs
                    // has a populated stack trace.
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Invalid return value from function call. Expected {0}, got null.", nameof(Task)));
                }
                catch (InvalidOperationException exc)
                {
                    tcs.TrySetException(exc);
                }

                return;
            }

            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException e)
            {
                // A faulted task still throws OperationCanceledException when that is its first
                // inner exception, and checking IsFaulted keeps it a fault. All inner exceptions
                // are passed on, not only the one that await rethrew.
                if (task.IsFaulted)
                {
                    Debug.Assert(!task.IsCanceled, "!task.IsCanceled");
                    Debug.Assert(task.Exception != null, "task.Exception != null");
                    tcs.TrySetException(task.Exception.InnerExceptions);
                }
                else
                {
                    Debug.Assert(task.IsCanceled, "task.IsCanceled");
                    // The exception's token is used only if it was actually cancelled. Example: a
                    // task cancelled through its own token T leaves tcs cancelled with T.
                    // Otherwise tcs is cancelled with no token.
                    var ct = e.CancellationToken;
                    if (ct.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(ct);
                    }
                    else
                    {
                        tcs.TrySetCanceled();
                    }
                }

                return;
            }
            catch (Exception)
            {
                Debug.Assert(task.IsFaulted, "task.IsFaulted");
                Debug.Assert(!task.IsCanceled, "!task.IsCanceled");
                Debug.Assert(task.Exception != null, "task.Exception != null");
                // Forwarding InnerExceptions keeps every failure, for example both exceptions of a
                // Task.WhenAll, not just the first.
                tcs.TrySetException(task.Exception.InnerExceptions);
                return;
            }

            Debug.Assert(!task.IsFaulted, "!task.IsFaulted");
            Debug.Assert(!task.IsCanceled, "!task.IsCanceled");

            // Reached only when the task ran to completion; the TrySet calls leave tcs unchanged
            // if something else already completed it.
            tcs.TrySetResult(getTaskResult(task));
        }
    }
}
