using Microsoft.Skype.Bots.Media;
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Event arguments for the event <see cref="IMulticastVideoReceiveStreams.MulticastVideoStreamBufferReceived"/>.
    /// </summary>
    public sealed class MulticastVideoStreamBufferReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MulticastVideoStreamBufferReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="recvStreamIdx">The receiver stream index.</param>
        /// <param name="videoBuffer">The video media buffer.</param>
        public MulticastVideoStreamBufferReceivedEventArgs(
            int recvStreamIdx,
            VideoMediaBuffer videoBuffer)
        {
            RecvStreamIdx = recvStreamIdx;
            VideoBuffer = videoBuffer;
        }

        /// <summary>
        /// Gets the receiver stream index.
        /// </summary>
        public int RecvStreamIdx { get; }

        /// <summary>
        /// Gets the video media buffer.
        /// </summary>
        public VideoMediaBuffer VideoBuffer { get; }
    }
}
