/*
 * Declares an event raised with each received audio buffer.
 */
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public interface IAudioReceiveStream
    {
        event EventHandler<AudioBufferReceivedEventArgs> AudioBufferReceived;
    }
}
