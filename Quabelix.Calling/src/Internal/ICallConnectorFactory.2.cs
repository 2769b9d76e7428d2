/*
 * Internal contracts for building and using a call connector. A connector joins a caller and a
 * callee leg and exposes the same place-call, disconnect and event members as ICall, but not the
 * leg properties.
 */
namespace Quabelix.Calling.Internal
{
	using System;
	using Quabelix.Logging;
	using Quabelix.Util;

	internal interface ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			CreateCallConnector(
				ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callerLeg,
				ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> calleeLeg,
				ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
				IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
				CorrelationContext correlationContext,
				ILogger logger);
	}

	/// <summary>
	/// Disposable like ICall. The two events report first the start of a disconnect and then the
	/// point when the legs are disconnected.
	/// </summary>
	internal interface ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : IDisposable
	{
		event EventHandler<EventArgs> DisconnectInitiated;

		event EventHandler<EventArgs> CallLegsDisconnected;

		void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer);

		void Disconnect();
	}
}
