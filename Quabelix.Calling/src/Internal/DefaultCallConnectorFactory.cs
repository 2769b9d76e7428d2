/*
 * Default factory for call connectors. Each request builds a new CallConnector from the given
 * legs, constraints, media call factory, correlation context and logger. It adds the reactor
 * factory this factory was constructed with, so every connector it makes shares that reactor
 * factory.
 */
using Quabelix.Logging;
using Quabelix.Threading.Tasks;

namespace Quabelix.Calling.Internal
{
    internal class DefaultCallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> :
        ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
        /// <summary>
        /// The only dependency not supplied per connector; it is held for the factory's lifetime.
        /// </summary>
        private readonly IMiniReactorFactory reactorFactory;

        public DefaultCallConnectorFactory(IMiniReactorFactory reactorFactory)
        {
            this.reactorFactory = reactorFactory;
        }

        public ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> CreateCallConnector(
            ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> callerLeg,
            ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger)
        {
            // A fresh connector is built for each call; nothing is cached or reused between calls.
            return new CallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
                (callerLeg, calleeLeg, offerAnswerConstraints, mediaCallFactory, correlationContext, logger, reactorFactory);
        }
    }
}
