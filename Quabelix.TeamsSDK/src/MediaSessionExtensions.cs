/*
 * Gives a one-call way to snapshot any IMediaSession into a MediaSessionDescriptor that copies its
 * ID, modalities and configuration.
 */
using Microsoft.Graph.Communications.Calls;

namespace Quabelix.TeamsSDK
{
    public static class MediaSessionExtensions
    {
        public static MediaSessionDescriptor GetMediaSessionDescriptor(this IMediaSession mediaSession) =>
            new MediaSessionDescriptor(mediaSession);
    }
}
