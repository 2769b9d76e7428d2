/*
 * Builds an ICall from two legs that already exist. The leg types are chosen per call through
 * method type parameters, while the media, offer, answer and disconnect types are fixed by the
 * factory. The router passes its constraints, its media call factory, the call info's correlation
 * context and its logger straight through.
 */
using Quabelix.Logging;

namespace Quabelix.Calling
{
    public interface ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
        ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo> CreateCall<TCallerLeg, TCalleeLeg>(
            TCallerLeg callerLeg,
            TCalleeLeg calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger)
            where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
            where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>;
    }
}
