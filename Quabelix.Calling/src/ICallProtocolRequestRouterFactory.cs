/*
 * Creates a request router. The router's leg, protocol and call info types are chosen per call of
 * the factory method, while the media endpoint, config, offer, answer and disconnect info types
 * are fixed by the factory.
 */
using Quabelix.Logging;

namespace Quabelix.Calling
{
    public interface ICallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
        /// <summary>
        /// CallProtocolRequestRouter takes these same four dependencies in its constructor. For
        /// each call it hands the constraints, the media call factory and the logger to the call
        /// factory.
        /// </summary>
        ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        CreateCallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo>(
            ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callFactory,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            ILogger logger
        )
        where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
        where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        where TCallProtocol : System.Enum
        where TCallInfo : ICallInfo<TCallProtocol>;
    }
}
