/*
 * Returns audio, video and presentation streamers for an app endpoint as one tuple.
 */
namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public interface IPmxStreamersFactory
    {
        (IPmxAudioStreamer, IPmxVideoStreamer, IPmxPresentationStreamer) GetPmxStreamers(IAppMediaEndpoint appMediaEndpoint);
    }
}
