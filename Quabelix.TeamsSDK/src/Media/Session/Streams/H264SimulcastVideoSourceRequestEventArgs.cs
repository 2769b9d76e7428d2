/*
 * Carries the immutable list of formats Teams currently prefers, raised by the simulcast sender
 * after each accepted send status change. The list is empty when sending is not active, and a null
 * list is rejected.
 */
using System;
using System.Collections.Immutable;

using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public sealed class H264SimulcastVideoSourceRequestEventArgs : EventArgs
    {
        public H264SimulcastVideoSourceRequestEventArgs(IImmutableList<VideoFormat> requestedVideoFormats)
        {
            RequestedVideoFormats = requestedVideoFormats ?? throw new ArgumentNullException(nameof(requestedVideoFormats));
        }

        public IImmutableList<VideoFormat> RequestedVideoFormats { get; }
    }
}
