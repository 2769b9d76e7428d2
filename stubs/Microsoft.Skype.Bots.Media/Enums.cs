// Stand-in for the media SDK's enumerations: the values the code names.
namespace Microsoft.Skype.Bots.Media
{
    /// <summary>
    /// The real SDK also has Inactive and Sendonly directions, which this stub lacks.
    /// </summary>
    public enum StreamDirection
    {
        Sendrecv,
        Recvonly,
    }

    public enum AudioFormat
    {
        Pcm16K,
    }

    public enum VideoColorFormat
    {
        H264,
    }

    public enum MediaType
    {
        Video,
        Vbss,
    }

    public enum MediaSendStatus
    {
        Inactive,
        Active,
    }

    public enum MediaReceiveStatus
    {
        Inactive,
        Active,
    }

    public enum VideoResolution
    {
        QVGA,
        HD720p,
        HD1080p,
    }
}
