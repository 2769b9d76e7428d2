// Stand-in for the Graph SDK's Modality enumeration (the media kinds a call or media session carries).
namespace Microsoft.Graph
{
    public enum Modality
    {
        Unknown,
        Audio,
        Video,
        VideoBasedScreenSharing,
        Data,
    }
}
