/*
 * Internal factory that takes the same arguments as ICallFactory.CreateCall. It types the legs by
 * their interfaces instead of generic type parameters and returns a connector.
 */
using Quabelix.Logging;

namespace Quabelix.Calling.Internal
{
    internal interface ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
        /// <summary>
        /// DefaultCallConnectorFactory implements this by constructing a new CallConnector for each
        /// call and supplying its own reactor factory.
        /// </summary>
        ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> CreateCallConnector(
            ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> callerLeg,
            ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger);
    }
}
