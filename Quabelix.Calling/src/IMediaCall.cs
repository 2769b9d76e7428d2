using System;

namespace Quabelix.Calling
{
    public interface IMediaCall<TMediaEndpoint> : IDisposable
    {
        /// <summary>
        /// Gets the caller media endpoint.
        /// </summary>
        TMediaEndpoint CallerMediaEndpoint { get; }

        /// <summary>
        /// Gets the callee media endpoint.
        /// </summary>
        TMediaEndpoint CalleeMediaEndpoint { get; }

        void Connect();

        void Disconnect();
    }
}
