// Stand-in for the media SDK's socket event arguments.
using System;

namespace Microsoft.Skype.Bots.Media
{
    public class AudioMediaReceivedEventArgs : EventArgs
    {
        public AudioMediaBuffer Buffer { get; internal set; }
    }

    public class AudioSendStatusChangedEventArgs : EventArgs
    {
        public MediaSendStatus MediaSendStatus { get; internal set; }
    }

    public class VideoMediaReceivedEventArgs : EventArgs
    {
        public VideoMediaBuffer Buffer { get; internal set; }

        public int SocketId { get; internal set; }
    }

    public class VideoReceiveStatusChangedEventArgs : EventArgs
    {
        public int SocketId { get; internal set; }

        public MediaReceiveStatus MediaReceiveStatus { get; internal set; }
    }

    public class VideoSendStatusChangedEventArgs : EventArgs
    {
        public MediaSendStatus MediaSendStatus { get; internal set; }

        public VideoFormat[] PreferredEncodedVideoSourceFormats { get; internal set; }
    }

    public class VideoKeyFrameNeededEventArgs : EventArgs
    {
        public VideoFormat[] VideoFormats { get; internal set; }
    }
}
