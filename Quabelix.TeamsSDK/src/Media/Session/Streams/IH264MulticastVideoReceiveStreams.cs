using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Several H.264 video receive streams with their subscriptions.
    /// </summary>
    public interface IH264MulticastVideoReceiveStreams :
        IMulticastVideoReceiveStreams,
        IMulticastVideoReceiveStreamsSubscriptionControl,
        IDisposable
    {
    }
}
