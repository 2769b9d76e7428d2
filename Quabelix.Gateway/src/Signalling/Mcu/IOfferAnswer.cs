/*
 * Builds local media data from an RTP endpoint and applies remote media data to an RTP endpoint.
 */
using Quabelix.Gateway.Media.Pmx;
using Quabelix.McuApi.Protocol;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public interface IOfferAnswer
    {
        MediaData CreateLocalMedia(IRtpMediaEndpoint rtpMediaEndpoint);

        void ProcessRemoteMedia(MediaData remoteMedia, IRtpMediaEndpoint rtpMediaEndpoint);
    }
}
