using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// An H.264 video receive stream with its subscription.
    /// </summary>
    public interface IH264VideoReceiveStream : IVideoReceiveStream, IVideoReceiveStreamSubscriptionControl, IDisposable
    {
        void RequestKeyFrame();

        void SetReceiveBitRateLimit(uint bitsPerSecond);
    }
}
