/*
 * Runs callers' work one item at a time through a serialized action queue and reports faults from
 * fire-and-forget work through an event. DefaultMiniReactorFactory hands its queue factory to each
 * new MiniReactor, which creates one queue and keeps it for its lifetime. RunAndAwaitAsync returns
 * the queue's task so the caller observes the outcome. Run drops that task and instead attaches a
 * continuation that raises UnhandledTaskException if the work faults.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    public class DefaultMiniReactorFactory : IMiniReactorFactory
    {
        private readonly ISerializedActionQueueFactory actionQueueFactory;
        /// <summary>
        /// A null factory is stored without a check; Create then fails with ArgumentNullException
        /// thrown by the MiniReactor constructor.
        /// </summary>
        public DefaultMiniReactorFactory(ISerializedActionQueueFactory actionQueueFactory)
        {
            this.actionQueueFactory = actionQueueFactory;
        }

        public IMiniReactor Create()
        {
            return new MiniReactor(actionQueueFactory);
        }
    }

    public class DefaultSerializedActionQueueFactory : ISerializedActionQueueFactory
    {
        /// <summary>
        /// Each call creates a separate queue, so reactors built from one factory do not serialize
        /// against each other.
        /// </summary>
        public ISerializedActionQueue Create() => new SerializedActionQueue();
    }

    public class MiniReactor : IMiniReactor
    {
        private readonly ISerializedActionQueue actionQueue;
        /// <summary>
        /// The queue is created once here, so every Run and RunAndAwaitAsync call on this instance
        /// shares one ordering.
        /// </summary>
        public MiniReactor(ISerializedActionQueueFactory actionQueueFactory)
        {
            if (actionQueueFactory == null) throw new ArgumentNullException(nameof(actionQueueFactory));
            this.actionQueue = actionQueueFactory.Create();
        }

        public event EventHandler<UnhandledTaskExceptionEventArgs> UnhandledTaskException;

        /// <summary>
        /// Lets a task produced elsewhere report its fault through the same event as work started
        /// with Run.
        /// </summary>
        public void HandleTaskContinuation(Task task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            AddUnhandledTaskExceptionContinuation(task);
        }

        /// <summary>
        /// None of these overloads takes a token, so once an action is queued it is never skipped
        /// because of cancellation.
        /// </summary>
        public Task RunAndAwaitAsync(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return actionQueue.InvokeActionAsync(action);
        }
        public Task<TResult> RunAndAwaitAsync<TResult>(Func<TResult> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return actionQueue.InvokeActionAsync(action);
        }
        public Task RunAndAwaitAsync(Func<Task> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return actionQueue.InvokeActionAsync(action);
        }
        public Task<TResult> RunAndAwaitAsync<TResult>(Func<Task<TResult>> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            return actionQueue.InvokeActionAsync(action);
        }

        /// <summary>
        /// The task is not returned. A fault surfaces only through UnhandledTaskException, and with
        /// no subscriber it goes unreported.
        /// </summary>
        public void Run(Action action)
        {
            Task task = RunAndAwaitAsync(action);
            AddUnhandledTaskExceptionContinuation(task);
        }

        public void Run(Func<Task> action)
        {
            Task task = RunAndAwaitAsync(action);
            AddUnhandledTaskExceptionContinuation(task);
        }

        /// <summary>
        /// NotOnCanceled plus NotOnRanToCompletion leaves only faulted tasks, so the event is
        /// raised just for faults. With ExecuteSynchronously, the handler may run on the thread
        /// that completed the task. The ?. operator reads the handler once, so an unsubscribe
        /// racing with the raise cannot cause a null call.
        /// </summary>
        private void AddUnhandledTaskExceptionContinuation(Task task)
        {
            task
                .ContinueWith(
                    t => {
                        UnhandledTaskException?.Invoke(this, new UnhandledTaskExceptionEventArgs(t));
                    },
                    default(System.Threading.CancellationToken),
                    TaskContinuationOptions.DenyChildAttach | TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                    TaskScheduler.Default
                )
                .Forget();
        }
    }
}
