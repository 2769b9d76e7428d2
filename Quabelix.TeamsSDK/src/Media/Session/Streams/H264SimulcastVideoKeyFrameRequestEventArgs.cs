/*
 * Carries one video format for which the video socket asked for a key frame. The simulcast sender
 * raises one of these per requested format, and a null format is rejected.
 */
using System;

using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public sealed class H264SimulcastVideoKeyFrameRequestEventArgs : EventArgs
    {
        public H264SimulcastVideoKeyFrameRequestEventArgs(VideoFormat videoFormat)
        {
            VideoFormat = videoFormat ?? throw new ArgumentNullException(nameof(videoFormat));
        }

        public VideoFormat VideoFormat { get; }
    }
}
