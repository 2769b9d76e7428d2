namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// The stream counts the callee accepted, checked against the MediaOffer maxima before media is
    /// set up.
    /// </summary>
    public sealed class MediaAnswer
    {
        public MediaAnswer(int numVideoSendStreams, int numVideoRecvStreams)
        {
            NumVideoSendStreams = numVideoSendStreams;
            NumVideoRecvStreams = numVideoRecvStreams;
        }

        public int NumVideoSendStreams { get; }

        public int NumVideoRecvStreams { get; }
    }
}
