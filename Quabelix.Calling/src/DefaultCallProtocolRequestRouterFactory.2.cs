using System;
using Quabelix.Calling.Internal;
using Quabelix.Logging;

namespace Quabelix.Calling
{
    /// <summary>
    /// Contains the default implementation of the <see cref="ICallProtocolRequestRouterFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}"/>
    /// interface that is backed by <see cref="CallProtocolRequestRouter{TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}"/>.
    /// </summary>
    public class DefaultCallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : ICallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
    {
        /// <inheritdoc cref="ICallProtocolRequestRouterFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}.CreateCallProtocolRequestRouter{TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo}(ICallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}, ICallOfferAnswerConstraints{TCallOffer, TCallAnswer}, IMediaCallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallAnswer}, ILogger)"/>
        public ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> CreateCallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo>(
            ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callFactory,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            ILogger logger)
            where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
            where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
            where TCallProtocol : Enum
            where TCallInfo : ICallInfo<TCallProtocol>
        {
            return new CallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>(callFactory, offerAnswerConstraints, mediaCallFactory, logger);
        }
    }
}
