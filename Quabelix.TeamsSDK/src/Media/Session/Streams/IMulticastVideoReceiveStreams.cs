using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Several video receive streams, told apart by index.
    /// </summary>
    public interface IMulticastVideoReceiveStreams
    {
        /// <summary>
        /// Raised once every receive stream is active.
        /// </summary>
        event EventHandler<EventArgs>? ReceiveStreamsActive;

        event EventHandler<MulticastVideoStreamBufferReceivedEventArgs>? MulticastVideoStreamBufferReceived;

        void RequestKeyFrame(int recvStreamIdx);

        void SetReceiveBitRateLimit(int recvStreamIdx, uint bitsPerSecond);
    }
}
