/*
 * Bridges a WaitHandle to callbacks and tasks. The constructor registers a one-shot thread-pool
 * wait whose signal or timeout sets a TaskCompletionSource. A continuation then unregisters the
 * wait and passes the timed-out flag to the callback. Cancel or Dispose cancels that source, which
 * stops the callback and unregisters the wait. WaitForWaitHandleAsync wraps this into an awaitable
 * that yields true on timeout and false when signaled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public sealed class WaitHandleWaiter : IDisposable
    {
        private readonly TaskCompletionSource<bool> tcs;
        private readonly RegisteredWaitHandle terminationEventWaitRegistration;

        public WaitHandleWaiter(WaitHandle waitHandle, int millisecondsTimeOutInterval, Action<bool> callback)
        {
            // RunContinuationsAsynchronously keeps the continuation from running inline on the
            // thread-pool wait thread that calls TrySetResult.
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            terminationEventWaitRegistration = ThreadPool.RegisterWaitForSingleObject(waitHandle,
                (state, timedOut) => ((TaskCompletionSource<bool>)state).TrySetResult(timedOut),
                tcs,
                millisecondsTimeOutInterval,
                executeOnlyOnce: true);

            // Runs only if a result was set; when Cancel wins the race, the source is canceled,
            // the callback never fires, and Cancel unregisters the wait itself.
            tcs.Task.ContinueWith(
                t =>
                {
                    terminationEventWaitRegistration.Unregister(null);
                    callback(t.Result);
                },
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
                TaskScheduler.Default);
        }

        public static async Task<bool> WaitForWaitHandleAsync(WaitHandle waitHandle, int millisecondsTimeOutInterval, CancellationToken cancellationToken = default(CancellationToken))
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // Disposal after the await calls Cancel, which does nothing once the callback has
            // already set a result.
            using (new WaitHandleWaiter(waitHandle, millisecondsTimeOutInterval, timedOut => tcs.TrySetResult(timedOut)))
            {
                try
                {
                    return await tcs.Task.AwaitWithTimeoutAsync(Timeout.Infinite, cancellationToken, (Func<int, CancellationToken, Task>)null).ConfigureAwait(false);
                }
                catch (TaskWaitCanceledException)
                {
                    // When the caller's token was canceled, this surfaces as
                    // OperationCanceledException; any other TaskWaitCanceledException is rethrown
                    // unchanged.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }

        public void Cancel()
        {
            // TrySetCanceled succeeds at most once and fails after a result is set, so repeated
            // Cancel or Dispose calls, or a wait that already fired, skip this Unregister.
            if (tcs.TrySetCanceled())
            {
                terminationEventWaitRegistration.Unregister(null);
            }
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
