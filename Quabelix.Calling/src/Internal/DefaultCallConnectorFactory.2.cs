/*
 * Builds call connectors by wrapping each pair of legs and its collaborators in a new
 * CallConnector. The reactor factory, given once at construction, is shared by every connector
 * this instance creates.
 */
namespace Quabelix.Calling.Internal
{
	using Quabelix.Util;

	internal class DefaultCallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		: ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		/// <summary>
		/// Not used by the factory itself; it is only passed on to each connector it builds.
		/// </summary>
		private readonly IMiniReactorFactory reactorFactory;

		public DefaultCallConnectorFactory(IMiniReactorFactory reactorFactory)
		{
			this.reactorFactory = reactorFactory;
		}

		public ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			CreateCallConnector(
				ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callerLeg,
				ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> calleeLeg,
				ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
				IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
				CorrelationContext correlationContext,
				Quabelix.Logging.ILogger logger)
		{
			// Each call creates a separate connector; no connector is cached or reused between
			// calls.
			return new CallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>(
				callerLeg, calleeLeg, offerAnswerConstraints, mediaCallFactory, correlationContext, logger, this.reactorFactory);
		}
	}
}
