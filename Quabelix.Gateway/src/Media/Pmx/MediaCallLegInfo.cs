namespace Quabelix.Gateway.Media.Pmx
{
    // Various parameters to configure a PMX participant
    public sealed class MediaCallLegInfo
    {
        public MediaCallLegInfo(MediaProtocol protocol,
            int numVideoInputStreams,
            int numVideoOutputStreams,
            int numPresentationStreams,
            bool enableStudioSound)
        {
            Protocol = protocol;
            NumVideoInputStreams = numVideoInputStreams;
            NumVideoOutputStreams = numVideoOutputStreams;
            NumPresentationStreams = numPresentationStreams;
            EnableStudioSound = enableStudioSound;
        }

        // Protocol used by this media call leg
        public MediaProtocol Protocol { get; }

        // Number of video streams received from media participant
        public int NumVideoInputStreams { get; }

        // Number of video streams sent to media participant
        public int NumVideoOutputStreams { get; }

        // Number of prensentation streams sent to media participant
        public int NumPresentationStreams { get; }

        // Whether A/V participant should handle multi channel audio
        public bool EnableStudioSound { get; }
    }
}
