using Quabelix.Calling.Internal;
using Quabelix.Util;

namespace Quabelix.Calling
{
    /// <summary>
    /// Contains the default implementation of the <see cref="ICallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}"/>
    /// interface that is backed by <see cref="Call{TCallerLeg, TCalleeLeg, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}"/>.
    /// </summary>
    public class DefaultCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
    {
        private readonly ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callConnectorFactory;

        /// <summary>
        /// Creates the default call factory.
        /// </summary>
        public DefaultCallFactory(IMiniReactorFactory miniReactorFactory) :
            this(new DefaultCallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>(miniReactorFactory))
        {}

        /// <summary>
        /// Internal constructor that allows to specify the underlying call connector factory.
        /// </summary>
        internal DefaultCallFactory(ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callConnectorFactory)
        {
            this.callConnectorFactory = callConnectorFactory;
        }

        /// <inheritdoc cref="ICallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer}.CreateCall{TCallerLeg, TCalleeLeg}(TCallerLeg, TCalleeLeg, ICallOfferAnswerConstraints{TCallOffer, TCallAnswer}, IMediaCallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallAnswer}, CorrelationContext, Logging.ILogger)"/>
        public ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer> CreateCall<TCallerLeg, TCalleeLeg>(
            TCallerLeg callerLeg,
            TCalleeLeg calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            Logging.ILogger logger)
            where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
            where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        {
            return new Call<TCallerLeg, TCalleeLeg, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>(
                callerLeg,
                calleeLeg,
                offerAnswerConstraints,
                mediaCallFactory,
                correlationContext,
                logger,
                callConnectorFactory);
        }

    }
}
