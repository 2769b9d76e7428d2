using System;
using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Sends H.264 video in the formats the far end asks for (VideoSourceRequest).
    /// </summary>
    public interface IH264SimulcastVideoSendStreams
    {
        event EventHandler<H264SimulcastVideoSourceRequestEventArgs> VideoSourceRequest;

        event EventHandler<H264SimulcastVideoKeyFrameRequestEventArgs> VideoKeyFrameRequest;

        /// <summary>
        /// Sends the buffer, which is disposed once sent or dropped.
        /// </summary>
        void SendVideoBuffer(VideoMediaBuffer videoMediaBuffer);

        void SetVideoSendBitRateLimit(uint bitsPerSecond);
    }
}
