/*
 * Carries the single format requested through the single-stream sender. Unlike the simulcast
 * arguments, it accepts null, which HasVideoFormat reports as false and which the sender passes
 * when sending is not active.
 */
using System;

using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public sealed class H264VideoSourceRequestEventArgs : EventArgs
    {
        public H264VideoSourceRequestEventArgs(VideoFormat requestedVideoFormat)
        {
            RequestedVideoFormat = requestedVideoFormat;
        }

        public VideoFormat RequestedVideoFormat { get; }
        public bool HasVideoFormat { get => RequestedVideoFormat != null; }
    }
}
