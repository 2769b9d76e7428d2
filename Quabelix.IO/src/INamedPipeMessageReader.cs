using System;
using System.Threading.Tasks;

namespace Quabelix.IO
{
    /// <summary>
    /// This interface represents a reader which can read messages of arbitrary length which are sent over a named pipe.
    /// </summary>
    /// <remarks>
    /// Do not implement this interface directly, it may change over time and more members may be added without
    /// incrementing major versions.
    /// </remarks>
    public interface INamedPipeMessageReader : IDisposable
    {
        /// <summary>
        /// Message received event.
        /// </summary>
        event EventHandler<NamedPipeMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// <see cref="Task"/> that represents the lifetime of this <see cref="NamedPipeMessageReader"/>.
        /// </summary>
        Task Completion { get; }

        /// <summary>
        /// Gets the name of the pipe.
        /// </summary>
        string PipeName { get; }

        /// <summary>
        /// Gets device path for the specified pipe name.
        /// </summary>
        string PipeDevicePath { get; }

        /// <summary>
        /// Starts the reading of messages from the named pipe.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the reading of messages from the named pipe.
        /// </summary>
        void Stop();
    }
}
