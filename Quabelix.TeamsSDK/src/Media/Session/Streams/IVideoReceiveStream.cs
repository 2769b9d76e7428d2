/*
 * Declares events for each received video buffer and for the stream becoming active.
 */
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public interface IVideoReceiveStream
    {
        event EventHandler<VideoBufferReceivedEventArgs>? VideoBufferReceived;

        event EventHandler<EventArgs>? ReceiveStreamActive;
    }
}
