/*
 * Audio streamer that is configured and then sends PMX audio packets.
 */
namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public interface IPmxAudioStreamer
    {
        void Send(PmxAudioData packet);

        void Configure(PmxStreamerConfiguration data);
    }
}
