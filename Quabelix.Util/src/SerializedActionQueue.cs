/*
 * Runs asynchronous actions one at a time by posting each as a Func<Task> message to an
 * ActionBlock whose processor just invokes it; with default options the block waits for the
 * returned task before taking the next message. Each caller gets its own TaskCompletionSource, and
 * the posted wrapper completes it with the action's outcome, so the action's faults reach the
 * caller instead of the block. Complete closes the block exactly once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Quabelix.Util
{
    public sealed class SerializedActionQueue : ISerializedActionQueue
    {
        private readonly ITargetBlock<Func<Task>> actionProcessor;
        /// <summary>
        /// 0 while open, 1 once Complete has run; changed only through Interlocked.CompareExchange.
        /// </summary>
        private int completed;

        public SerializedActionQueue()
            : this(DefaultActionBlockFactory)
        {
        }

        internal SerializedActionQueue(ActionBlockFactoryDelegate<Func<Task>> actionBlockFactory)
        {
            this.actionProcessor = actionBlockFactory(action => action(), new ExecutionDataflowBlockOptions());
        }

        public Task Completion => this.actionProcessor.Completion;

        public Task<TResult> InvokeActionAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // SendActionAsync yields the caller's tcs task once the block accepts the message.
            // Unwrap then gives one task that follows the action's outcome, or the failed or
            // cancelled send, such as an ActionRejectedException when the block declines.
            return this.SendActionAsync(action, cancellationToken).Unwrap();
        }

        public void Complete()
        {
            if (!this.TrySetCompleted())
            {
                throw new AlreadyCompletedException();
            }

            this.actionProcessor.Complete();
        }

        private static ITargetBlock<TMessage> DefaultActionBlockFactory<TMessage>(Func<TMessage, Task> actionBlockMessageProcessorDelegate, ExecutionDataflowBlockOptions dataflowBlockOptions)
        {
            return new ActionBlock<TMessage>(
                actionBlockMessageProcessorDelegate,
                dataflowBlockOptions);
        }

        private async Task<Task<TResult>> SendActionAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<TResult>();
            bool accepted = await DataflowBlock.SendAsync(
                this.actionProcessor,
                () => action.InvokeAndChainResultToTaskCompletionSourceAsync(tcs, cancellationToken),
                cancellationToken).ConfigureAwait(false);

            if (!accepted)
            {
                throw new ActionRejectedException();
            }

            return tcs.Task;
        }

        private bool TrySetCompleted()
        {
            return Interlocked.CompareExchange(ref this.completed, 1, 0) == 0;
        }
    }
}
