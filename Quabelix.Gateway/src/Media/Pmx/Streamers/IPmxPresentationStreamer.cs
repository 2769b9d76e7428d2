/*
 * Presentation streamer that sends PMX video packets and has no Configure step.
 */
namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public interface IPmxPresentationStreamer
    {
        void Send(PmxVideoData packet);
    }
}
