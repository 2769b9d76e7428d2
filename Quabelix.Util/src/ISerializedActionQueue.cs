/*
 * Contract for queueing async actions to run in turn, with Complete closing the queue and
 * Completion tracking its end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Util
{
    public interface ISerializedActionQueue
    {
        Task Completion { get; }

        Task<TResult> InvokeActionAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken);

        void Complete();
    }
}
