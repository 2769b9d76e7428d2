/*
 * Adds Run overloads to TaskFactory that check their arguments and then start work through a
 * shared private helper. A caller can pass a cancellation token or fall back to the factory's own
 * CancellationToken. Each launch adds DenyChildAttach to the factory's creation options and uses
 * TaskScheduler.Default when the factory has no scheduler. A token that is already canceled yields
 * a canceled task without starting the delegate. The Func<Task> and Func<Task<TResult>> overloads
 * unwrap the nested task, so callers track the inner asynchronous work rather than just the
 * delegate call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace Quabelix.Threading.Tasks
{
    public static class TaskFactoryExtensions
    {
        /// <summary>
        /// Both arguments are checked before anything is started, so a null factory or delegate
        /// throws ArgumentNullException instead of producing a faulted task.
        /// </summary>
        public static Task Run(this TaskFactory taskFactory, Action action, CancellationToken cancellationToken)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return StartNewTask(taskFactory, action, cancellationToken);
        }

        public static Task<TResult> Run<TResult>(this TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, cancellationToken);
        }

        /// <summary>
        /// Resolves to the generic helper with TResult = Task, giving Task&lt;Task&gt;; Unwrap
        /// returns a proxy that finishes with the inner task, and a pre-canceled outer task makes
        /// the proxy canceled too.
        /// </summary>
        public static Task Run(this TaskFactory taskFactory, Func<Task> function, CancellationToken cancellationToken)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, cancellationToken).Unwrap();
        }

        public static Task<TResult> Run<TResult>(this TaskFactory taskFactory, Func<Task<TResult>> function, CancellationToken cancellationToken)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, cancellationToken).Unwrap();
        }

        /// <summary>
        /// Overloads without a token use the factory's CancellationToken, so a factory whose token
        /// is already canceled hands back canceled tasks.
        /// </summary>
        public static Task Run(this TaskFactory taskFactory, Action action)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return StartNewTask(taskFactory, action, taskFactory.CancellationToken);
        }

        public static Task<TResult> Run<TResult>(this TaskFactory taskFactory, Func<TResult> function)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, taskFactory.CancellationToken);
        }

        public static Task Run(this TaskFactory taskFactory, Func<Task> function)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, taskFactory.CancellationToken).Unwrap();
        }

        public static Task<TResult> Run<TResult>(this TaskFactory taskFactory, Func<Task<TResult>> function)
        {
            if (taskFactory == null)
            {
                throw new ArgumentNullException(nameof(taskFactory));
            }

            if (function == null)
            {
                throw new ArgumentNullException(nameof(function));
            }

            return StartNewTask(taskFactory, function, taskFactory.CancellationToken).Unwrap();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Task StartNewTask(TaskFactory taskFactory, Action action, CancellationToken cancellationToken)
        {
            // Short-circuits an already-canceled token: the returned task is in the Canceled state
            // at once and the delegate never runs.
            if (cancellationToken.IsCancellationRequested)
            {
                // task prepopulated with cancellation:
                return Task.FromCanceled(cancellationToken);
            }

            // DenyChildAttach is OR-ed onto whatever options the factory carries, so tasks created
            // inside the delegate with AttachedToParent cannot attach to this one and hold back
            // its completion.
            var creationOptions = taskFactory.CreationOptions | TaskCreationOptions.DenyChildAttach;
            // A TaskFactory built without a scheduler has a null Scheduler, and StartNew rejects
            // null, so the default thread-pool scheduler is used rather than the ambient
            // TaskScheduler.Current.
            var scheduler = taskFactory.Scheduler ?? TaskScheduler.Default;

            return taskFactory.StartNew(action, cancellationToken, creationOptions, scheduler);
        }

        /// <summary>
        /// Same steps as the non-generic helper for value-returning delegates; the task-returning
        /// Run overloads also land here with TResult as Task or Task&lt;TResult&gt;.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Task<TResult> StartNewTask<TResult>(TaskFactory taskFactory, Func<TResult> function, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // task prepopulated with cancellation:
                return Task.FromCanceled<TResult>(cancellationToken);
            }

            var creationOptions = taskFactory.CreationOptions | TaskCreationOptions.DenyChildAttach;
            var scheduler = taskFactory.Scheduler ?? TaskScheduler.Default;

            return taskFactory.StartNew(function, cancellationToken, creationOptions, scheduler);
        }
    }
}
