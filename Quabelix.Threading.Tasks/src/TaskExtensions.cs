/*
 * Links the outcome of a task or delegate to a TaskCompletionSource, and adds a timeout-and-cancel
 * wrapper for awaiting a task. Each chaining overload checks its arguments and funnels into
 * InvokeAndChainResultToTaskCompletionSourceImplAsync, which invokes the delegate and then copies
 * success, fault or cancellation onto the source. The AndAwaitAsync variants return the
 * continuation task so callers can wait until the source is set; the others drop it through
 * Forget. AwaitWithTimeoutAsync races the task against a cancellable delay.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Calling this only marks a task as deliberately not awaited; nothing observes its
        /// exceptions here.
        /// </summary>
        public static void Forget(this Task task)
        {
            // NOOP
            // the only purpose of this method is to suppress warning about calling async method and ignoring the result
        }

        /// <summary>
        /// The returned task completes once tcs is set, which lets a caller such as the serialized
        /// queue wait for the whole action. The TTaskResult : TResult constraint lets, for example,
        /// a Task&lt;string&gt; feed a TaskCompletionSource&lt;object&gt;.
        /// </summary>
        public static Task InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync<TTaskResult, TResult>(
            this Func<Task<TTaskResult>> taskAction,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        where TTaskResult : TResult
        {
            if (taskAction == null) throw new ArgumentNullException(nameof(taskAction));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            return
                InvokeAndChainResultToTaskCompletionSourceImplAsync(
                    taskAction,
                    tcs,
                    GetCompletedTaskResult<TTaskResult>,
                    cancellationToken
                );
        }

        /// <summary>
        /// Wraps the existing task in a delegate to reuse the same path; since the task already
        /// runs, no token is passed.
        /// </summary>
        public static Task ChainToTaskCompletionSourceAndAwaitAsync<TTaskResult, TResult>(
            this Task<TTaskResult> task,
            TaskCompletionSource<TResult> tcs
        )
        where TTaskResult : TResult
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            return
                InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync(
                    () => task,
                    tcs,
                    default(CancellationToken)
                );
        }

        /// <summary>
        /// A non-generic Task has no result, so success sets default(TResult), for example null for
        /// TaskCompletionSource&lt;object&gt;.
        /// </summary>
        public static Task InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync<TResult>(
            this Func<Task> taskAction,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            if (taskAction == null) throw new ArgumentNullException(nameof(taskAction));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            return
                InvokeAndChainResultToTaskCompletionSourceImplAsync<TResult, TResult>(
                    taskAction,
                    tcs,
                    _ => default(TResult),
                    cancellationToken
                );
        }

        public static Task ChainToTaskCompletionSourceAndAwaitAsync<TResult>(
            this Task task,
            TaskCompletionSource<TResult> tcs
        )
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            return
                InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync(
                    () => task,
                    tcs,
                    default(CancellationToken)
                );
        }


        /// <summary>
        /// Fire-and-forget counterpart: tcs is still set when the task ends, but the caller gets no
        /// handle for that moment.
        /// </summary>
        public static void InvokeAndChainResultToTaskCompletionSource<TTaskResult, TResult>(
            this Func<Task<TTaskResult>> taskAction,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        where TTaskResult : TResult
        {
            if (taskAction == null) throw new ArgumentNullException(nameof(taskAction));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceImplAsync(
                taskAction,
                tcs,
                GetCompletedTaskResult<TTaskResult>,
                cancellationToken
            )
            .Forget();
        }

        public static void ChainToTaskCompletionSource<TTaskResult, TResult>(
            this Task<TTaskResult> task,
            TaskCompletionSource<TResult> tcs
        )
        where TTaskResult : TResult
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync(
                () => task,
                tcs,
                default(CancellationToken)
            )
            .Forget();
        }

        public static void InvokeAndChainResultToTaskCompletionSource<TResult>(
            this Func<Task> taskAction,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            if (taskAction == null) throw new ArgumentNullException(nameof(taskAction));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceImplAsync<TResult, TResult>(
                    taskAction,
                    tcs,
                    _ => default(TResult),
                    cancellationToken
            )
            .Forget();
        }

        public static void ChainToTaskCompletionSource<TResult>(
            this Task task,
            TaskCompletionSource<TResult> tcs
        )
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync(
                () => task,
                tcs,
                default(CancellationToken)
            )
            .Forget();
        }

        /// <summary>
        /// The function runs inside the helper's try, so its exception faults tcs instead of
        /// reaching the caller.
        /// </summary>
        public static void InvokeAndChainResultToTaskCompletionSource<TActionResult, TResult>(
            this Func<TActionResult> action,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        where TActionResult : TResult
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceImplAsync(
                () => Task.FromResult(action()),
                tcs,
                GetCompletedTaskResult<TActionResult>,
                cancellationToken
            )
            .Forget();
        }

        public static void InvokeAndChainResultToTaskCompletionSource<TResult>(
            this Action action,
            TaskCompletionSource<TResult> tcs,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (tcs == null) throw new ArgumentNullException(nameof(tcs));

            InvokeAndChainResultToTaskCompletionSourceImplAsync(
                () => {
                    action();
                    return Task.CompletedTask;
                },
                tcs,
                _ => default(TResult),
                cancellationToken
            )
            .Forget();
        }

        /// <summary>
        /// Called only for a task in RanToCompletion, so Result returns without blocking. The cast
        /// holds because the task came from a Func&lt;Task&lt;TTaskResult&gt;&gt; passed as
        /// Func&lt;Task&gt;.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static TTaskResult GetCompletedTaskResult<TTaskResult>(Task task)
        {
            return ((Task<TTaskResult>)task).Result;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Task InvokeAndChainResultToTaskCompletionSourceImplAsync<TTaskResult, TResult>(
            Func<Task> taskAction,
            TaskCompletionSource<TResult> tcs,
            Func<Task, TTaskResult> getTaskResult,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        where TTaskResult : TResult
        {
            // If the token is already cancelled, the delegate is never invoked and tcs ends
            // canceled with that token.
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return Task.CompletedTask;
            }
            Task task;
            try
            {
                // Exceptions the delegate throws before returning a task fault tcs rather than the
                // caller.
                task = taskAction();
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
                return Task.CompletedTask;
            }
            if (task == null)
            {
                // Throwing before catching gives the exception a stack trace, as any other
                // synchronous failure would have.
                try
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Invalid return value from function call. Expected {0}, got null.", nameof(Task)));
                }
                catch (InvalidOperationException e)
                {
                    tcs.TrySetException(e);
                }
                return Task.CompletedTask;
            }

            // The token is checked only above. The continuation uses CancellationToken.None, so
            // tcs is set whenever the task ends, and the returned continuation finishes right
            // after that.
            return
                task
                .ContinueWith(
                    t => {
                        switch (t.Status)
                        {
                            case TaskStatus.Faulted:
                                // Passing InnerExceptions instead of the AggregateException means
                                // awaiting tcs.Task rethrows the original first exception, not a
                                // nested aggregate.
                                tcs.TrySetException(t.Exception.InnerExceptions);
                                break;
                            case TaskStatus.Canceled:
                                var cts = (OperationCanceledException) null;
                                try
                                {
                                    // Rethrowing the cancellation is how the token the task was
                                    // canceled with gets read.
                                    t.GetAwaiter().GetResult();
                                }
                                catch (OperationCanceledException tce)
                                {
                                    cts = tce;
                                }
                                // The token is kept only if it reports cancellation; otherwise tcs
                                // is canceled without one.
                                if (cts != null && cts.CancellationToken.IsCancellationRequested)
                                    tcs.TrySetCanceled(cts.CancellationToken);
                                else
                                    tcs.TrySetCanceled();
                                break;
                            case TaskStatus.RanToCompletion:
                                tcs.TrySetResult(getTaskResult(t));
                                break;
                        }
                    }, CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default
                );
        }



        /// <summary>
        /// The check runs eagerly, so a timeout such as -5 throws to the caller; among negatives
        /// only Timeout.Infinite (-1) is allowed. Unwrap turns the wrapper's Task&lt;Task&gt; into
        /// the awaited task's own outcome, or a cancellation.
        /// </summary>
        public static Task AwaitWithTimeoutAsync(
            this Task task,
            int millisecondsTimeout = Timeout.Infinite,
            CancellationToken cancellationToken = default(CancellationToken),
            Func<int, CancellationToken, Task> delayTaskFunc = null
        )
        {
            if (millisecondsTimeout < 0 && millisecondsTimeout != Timeout.Infinite)
            {
                throw new ArgumentOutOfRangeException(nameof(millisecondsTimeout), millisecondsTimeout, "Invalid timeout");
            }

            return WrapTaskWithTimeoutAsync(task, millisecondsTimeout, delayTaskFunc ?? Task.Delay, cancellationToken).Unwrap();
        }

        public static Task<TResult> AwaitWithTimeoutAsync<TResult>(
            this Task<TResult> task,
            int millisecondsTimeout = Timeout.Infinite,
            CancellationToken cancellationToken = default(CancellationToken),
            Func<int, CancellationToken, Task> delayTaskFunc = null
        )
        {
            if (millisecondsTimeout < 0 && millisecondsTimeout != Timeout.Infinite)
            {
                throw new ArgumentOutOfRangeException(nameof(millisecondsTimeout), millisecondsTimeout, "Invalid timeout");
            }

            return WrapTaskWithTimeoutAsync(task, millisecondsTimeout, delayTaskFunc ?? Task.Delay, cancellationToken).Unwrap();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static async Task<T> WrapTaskWithTimeoutAsync<T>(
            T task,
            int millisecondsTimeout,
            Func<int, CancellationToken, Task> delayTaskFunc,
            CancellationToken cancellationToken
        )
        where T : Task
        {
            // The timer lives in timeoutCts instead of being the delay's own timeout, so the
            // continuation below can reset or trigger it. When the caller's token cannot be
            // canceled, one source plays both roles.
            using var timeoutCts = new CancellationTokenSource(); // internal cts isn't observed, we want to override the mechanism
            using var interruptCts =
                cancellationToken.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken)
                    : timeoutCts; // internal cts isn't observed, we want to override the mechanism
            // With Timeout.Infinite no timer starts; with 500, timeoutCts cancels after 500 ms
            // unless reset first.
            timeoutCts.CancelAfter(millisecondsTimeout);

            // Reset timeout or cancel on any task (awaited one or timeout) completion
            task.ContinueWith(
                t => {
                    // A faulted or canceled task triggers the timer at once, ending the delay; a
                    // successful task disables it. The continuation is tied to the caller's token
                    // and is skipped once that token is cancelled.
                    if (t.IsCanceled || t.IsFaulted) timeoutCts.Cancel();
                    else if (t.IsCompleted) timeoutCts.CancelAfter(Timeout.Infinite);
                },
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default
            ).Forget();

            Task delayTask;
            try
            {
                // The delay has no timeout of its own and ends only when interruptCts is cancelled
                // by the timer or the caller. A null or throwing delay function faults the result.
                delayTask = delayTaskFunc.Invoke(Timeout.Infinite, interruptCts.Token);
                if (delayTask == null)
                {
                    var exception = new InvalidOperationException("Invalid return value from function call. Expected Task, got null.");
                    return await Task.FromException<T>(exception).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                return await Task.FromException<T>(e).ConfigureAwait(false);
            }

            try
            {
                // WhenAny returns whichever task finishes first, regardless of status. If the
                // delay wins, the result is canceled with the caller's token when that was
                // cancelled, otherwise with timeoutCts.Token. Example: with a 500 ms timeout, a
                // task needing 800 ms yields a canceled result after about 500 ms.
                return ((await Task.WhenAny(task, delayTask).ConfigureAwait(false)) == task) ? task : throw new OperationCanceledException(cancellationToken.IsCancellationRequested ? cancellationToken : timeoutCts.Token);
            }
            catch (OperationCanceledException tce)
            {
                // A caller's cancellation passes through unchanged; a timer cancellation is
                // rethrown bound to timeoutCts.Token.
                if (tce.CancellationToken != timeoutCts.Token) throw;
                throw new OperationCanceledException(timeoutCts.Token);
            }
        }
    }
}
