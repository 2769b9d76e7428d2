/*
 * Abstractions the calling layer connects together. A call factory builds an ICall from two legs.
 * A leg interface covers media setup and disconnect. A per-protocol handler resolves target
 * addresses into callee legs. A router factory builds the router that dispatches to those
 * handlers. Each is generic over the media endpoint, endpoint config, offer and answer types, so
 * one set of contracts serves any signalling format.
 */
namespace Quabelix.Calling
{
	using System;

	public interface ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		/// <summary>
		/// The leg types are method-level generic parameters, so one factory instance can build
		/// calls for different leg classes as long as they share the factory's media and
		/// offer/answer types. The correlation context and logger are passed per call, not held by
		/// the factory.
		/// </summary>
		ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer>
			CreateCall<TCallerLeg, TCalleeLeg>(
				TCallerLeg callerLeg,
				TCalleeLeg calleeLeg,
				ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
				IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
				CorrelationContext correlationContext,
				Quabelix.Logging.ILogger logger)
			where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>;
	}

	/// <summary>
	/// Members shared by both caller and callee legs; the events let the owning call follow each
	/// leg's media setup and teardown.
	/// </summary>
	public interface ICallLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		event EventHandler<EventArgs> MediaEndpointConfigured;

		event EventHandler<EventArgs> Disconnecting;

		event EventHandler<EventArgs> Disconnected;

		void ConfigureMediaEndpoint(TMediaEndpoint mediaEndpoint);

		void MediaEndpointReadyToReceive();

		void Disconnect();
	}

	/// <summary>
	/// The protocol type must be an enum, and the call info type is tied to that same enum, so the
	/// router can key its handlers on the info's protocol values.
	/// </summary>
	public interface ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCallProtocol : Enum
		where TCallInfo : ICallInfo<TCallProtocol>
	{
		System.Threading.Tasks.Task<bool> LookupCallTargetAddressAsync(TCallProtocol targetProtocol, string targetAddress);

		System.Threading.Tasks.Task<TCalleeLeg> CreateCallLegForTargetAddressAsync(TCallInfo callInfo);
	}

	/// <summary>
	/// Takes the same collaborators that CallProtocolRequestRouter's constructor stores. The
	/// router's leg, protocol and info types are fixed per call to this method.
	/// </summary>
	public interface ICallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			CreateCallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo>(
				ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callFactory,
				ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
				IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
				Quabelix.Logging.ILogger logger)
			where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
			where TCallProtocol : Enum
			where TCallInfo : ICallInfo<TCallProtocol>;
	}
}
