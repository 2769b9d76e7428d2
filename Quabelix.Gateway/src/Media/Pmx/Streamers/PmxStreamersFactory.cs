/*
 * Creates a new audio, video and presentation streamer over one shared endpoint on each call; the
 * audio and video streamers need Configure before their tag lookups hold entries.
 */
namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public class PmxStreamersFactory : IPmxStreamersFactory
    {
        public (IPmxAudioStreamer, IPmxVideoStreamer, IPmxPresentationStreamer) GetPmxStreamers(IAppMediaEndpoint appMediaEndpoint)
        {
            var pmxVideoStreamer = new PmxVideoStreamer(appMediaEndpoint);
            var pmxAudioStreamer = new PmxAudioStreamer(appMediaEndpoint);
            var pmxPresentationStreamer = new PmxPresentationStreamer(appMediaEndpoint);

            return (pmxAudioStreamer, pmxVideoStreamer, pmxPresentationStreamer);
        }
    }
}
