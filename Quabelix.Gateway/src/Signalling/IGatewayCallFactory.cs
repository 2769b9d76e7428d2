/*
 * Wraps a call, typed by its legs, media protocol, media offer and disconnect info, into a gateway
 * call under a correlation context, and releases gateway calls again.
 */
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling
{
    public interface IGatewayCallFactory<out TCallerLeg, out TCalleeLeg>
        where TCallerLeg : ICallerLeg
        where TCalleeLeg : ICalleeLeg
    {
        IGatewayCall<TCallerLeg, TCalleeLeg> Create(
            ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call, CorrelationContext correlationContext);

        void Release(IGatewayCall<ICallerLeg, ICalleeLeg> gatewayCall);
    }
}
