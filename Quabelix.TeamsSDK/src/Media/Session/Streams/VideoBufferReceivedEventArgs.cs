using Microsoft.Skype.Bots.Media;
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Event arguments for the event <see cref="IVideoReceiveStream.VideoBufferReceived"/>.
    /// </summary>
    public sealed class VideoBufferReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoBufferReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="videoBuffer">The video media buffer.</param>
        public VideoBufferReceivedEventArgs(VideoMediaBuffer videoBuffer)
        {
            VideoBuffer = videoBuffer;
        }

        /// <summary>
        /// Gets the video media buffer.
        /// </summary>
        public VideoMediaBuffer VideoBuffer { get; }
    }
}
