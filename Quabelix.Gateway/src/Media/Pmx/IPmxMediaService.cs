/*
 * Takes media call factories registered per caller and callee MediaProtocol pair. It creates media
 * calls from caller and callee leg info, and releases them.
 */
using System;

namespace Quabelix.Gateway.Media.Pmx
{
    public interface IPmxMediaService
    {
        void RegisterMediaCallFactoryForProtocolPair(
            Tuple<MediaProtocol, MediaProtocol> protocolPair,
            IMediaCallFactory<IMediaCallLeg, IMediaCallLeg> callFactory);

        IMediaCall<IMediaCallLeg, IMediaCallLeg> CreateMediaCall(
            MediaCallLegInfo mediaCallerLegInfo,
            MediaCallLegInfo mediaCalleeLegInfo);

        void ReleaseMediaCall(IMediaCall<IMediaCallLeg, IMediaCallLeg> mediaCall);
    }
}
