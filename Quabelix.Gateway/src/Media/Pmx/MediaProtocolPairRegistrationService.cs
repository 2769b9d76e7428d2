/*
 * At construction, registers the factory that builds media calls whose caller leg uses PmxRtp and
 * whose callee leg uses PmxApp, keyed by that ordered protocol pair.
 */
using System;
using Quabelix.AppServices;
using Quabelix.Gateway.Service;

namespace Quabelix.Gateway.Media.Pmx
{
    public class MediaProtocolPairRegistrationService :
        AbstractService
    {
        public MediaProtocolPairRegistrationService(
            IPmxMediaService mediaService,
            IMediaCallFactory<IRtpMediaConnector, IAppMediaConnector> rtpToAppMediaCallFactory)
        {
            // Register media call factories
            mediaService.RegisterMediaCallFactoryForProtocolPair(
                (MediaProtocol.PmxRtp, MediaProtocol.PmxApp).ToTuple(),
                rtpToAppMediaCallFactory);
        }
    }
}
