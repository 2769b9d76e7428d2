/*
 * Executes queued asynchronous actions strictly one after another on a TPL Dataflow ActionBlock
 * and gives each caller a task for its own action. Each queued delegate completes a
 * TaskCompletionSource from the caller's function, and the block awaits that delegate before
 * taking the next message. Complete may be called once: it stops new actions from being accepted
 * while queued ones still run, and Completion then reports when the block has drained.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Quabelix.Threading.Tasks
{
    public sealed class SerializedActionQueue : ISerializedActionQueue
    {
        public SerializedActionQueue()
            : this(DefaultActionBlockFactory)
        {
        }

        /// <summary>
        /// ActionBlock awaits the task each message returns and by default runs one message at a
        /// time, so actions cannot overlap. Unbounded capacity keeps sends from waiting for space.
        /// </summary>
        internal SerializedActionQueue(ActionBlockFactoryDelegate<Func<Task>> actionBlockFactory)
        {
            this.actionProcessor = actionBlockFactory(
                action => action(),
                new ExecutionDataflowBlockOptions
                {
                    BoundedCapacity = DataflowBlockOptions.Unbounded
                }
            );
        }

        public Task Completion => actionProcessor.Completion;

        public Task<TResult> InvokeActionAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            // Unwrap merges the enqueue task, which ends on acceptance, with the action's own
            // task, so a rejection and the action's outcome both surface on the one returned task.
            return EnqueueActionAsync(action, cancellationToken).Unwrap();
        }

        private async Task<Task<TResult>> EnqueueActionAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken)
        {
            // The token also reaches the queued delegate, so an action still waiting when the
            // token is cancelled is never invoked and its task ends canceled.
            var tcs = new TaskCompletionSource<TResult>();
            var accepted = await
                actionProcessor.SendAsync(
                    () => action.InvokeAndChainResultToTaskCompletionSourceAndAwaitAsync(tcs, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
            // accepted is false when the block declines the message, as it does after Complete.
            if (!accepted) throw new ActionRejectedException();

            return tcs.Task;
        }

        public void Complete()
        {
            if (!TrySetCompleted()) throw new AlreadyCompletedException();
            actionProcessor.Complete();
        }

        private static ITargetBlock<TMessage> DefaultActionBlockFactory<TMessage>(
            Func<TMessage, Task> actionBlockMessageProcessorDelegate,
            ExecutionDataflowBlockOptions dataflowBlockOptions)
        {
            return new ActionBlock<TMessage>(actionBlockMessageProcessorDelegate, dataflowBlockOptions);
        }

        private bool TrySetCompleted()
        {
            // Atomically moves the flag from 0 to 1; only the caller that saw 0 gets true, even
            // under concurrent calls.
            return Interlocked.CompareExchange(ref completed, COMPLETED, NOT_COMPLETED) == NOT_COMPLETED;
        }

        private readonly ITargetBlock<Func<Task>> actionProcessor;

        private int completed;

        private const int COMPLETED = 1;
        private const int NOT_COMPLETED = 0;
    }
}
