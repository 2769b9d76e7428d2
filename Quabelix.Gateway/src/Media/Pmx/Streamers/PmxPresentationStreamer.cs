/*
 * Passes each presentation packet's data to the endpoint's H264 presentation send; the packet's
 * source ID and stream index are not used here.
 */
using System;

namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public class PmxPresentationStreamer : IPmxPresentationStreamer
    {
        private readonly IAppMediaEndpoint pmxEndpoint;

        public PmxPresentationStreamer(IAppMediaEndpoint pmxEndpoint)
        {
            this.pmxEndpoint = pmxEndpoint ?? throw new ArgumentNullException(nameof(pmxEndpoint));
        }

        public void Send(PmxVideoData packet)
        {
            pmxEndpoint.SendH264PresentationBuffer(packet.Data);
        }
    }
}
