/*
 * Video streamer that is configured and then sends PMX video packets.
 */
namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public interface IPmxVideoStreamer
    {
        void Send(PmxVideoData packet);

        void Configure(PmxStreamerConfiguration data);
    }
}
