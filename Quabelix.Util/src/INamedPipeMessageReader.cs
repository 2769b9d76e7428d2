using System;
using System.Threading.Tasks;


namespace Quabelix.Util
{

    public interface INamedPipeMessageReader
    {

        event EventHandler<NamedPipeMessageReceivedEventArgs> MessageReceived;


        /// <summary>
        /// Finishes when the read loop ends, by cancellation after Stop or by an error.
        /// </summary>
        Task Completion { get; }

        string PipeName { get; }

        string PipeDevicePath { get; }


        /// <summary>
        /// Begins listening; may be called only once.
        /// </summary>
        void Start();

        /// <summary>
        /// Cancels the receiver, causing the completion task to finish.
        /// </summary>
        void Stop();

    }

}
