/*
 * Routes call requests to protocol handlers that are registered once per protocol value in a
 * concurrent dictionary. Lookups go to the target protocol's handler. Call creation first checks
 * that both the source and target protocols have handlers. It then asks the target handler for a
 * callee leg and hands both legs, with the stored constraints, media factory and logger, to the
 * call factory. On each failure before a callee leg exists, the caller leg is told the call was
 * rejected, and then the exception propagates.
 */
namespace Quabelix.Calling.Internal
{
	using System;
	using System.Collections.Concurrent;
	using System.Globalization;
	using System.Threading.Tasks;

	internal class CallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		: ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCallProtocol : Enum
		where TCallInfo : ICallInfo<TCallProtocol>
	{
		private readonly ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callFactory;
		private readonly ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints;
		private readonly IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory;

		/// <summary>
		/// The concurrent dictionary lets handlers be registered and looked up from different
		/// threads. There is at most one handler per protocol, but the same handler object can be
		/// registered under several protocol keys.
		/// </summary>
		private readonly ConcurrentDictionary<TCallProtocol, ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>> callProtocolHandlers =
			new ConcurrentDictionary<
				TCallProtocol,
				ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>>();

		public CallProtocolRequestRouter(
			ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callFactory,
			ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
			IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
			Quabelix.Logging.ILogger logger)
		{
			this.callFactory = callFactory;
			this.offerAnswerConstraints = offerAnswerConstraints;
			this.mediaCallFactory = mediaCallFactory;
			this.Logger = logger;
		}

		private Quabelix.Logging.ILogger Logger { get; }

		public void RegisterCallProtocolHandler(
			TCallProtocol protocol,
			ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callProtocolHandler)
		{
			// A null handler is refused here, so lookups never return a null handler.
			if (callProtocolHandler == null)
			{
				throw new ArgumentNullException(nameof(callProtocolHandler));
			}

			// TryAdd fails if the key already exists. Registering the same protocol value a second
			// time throws instead of replacing the first handler.
			if (!this.callProtocolHandlers.TryAdd(protocol, callProtocolHandler))
			{
				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture, "Protocol {0} is already registered", protocol), nameof(protocol));
			}
		}

		public async Task<bool> LookupCallTargetAsync(TCallProtocol targetProtocol, string targetAddress)
		{
			// An unregistered protocol is treated as a bad argument, not as an unreachable target.
			// So false is returned only by a handler itself.
			if (!this.callProtocolHandlers.TryGetValue(
					targetProtocol,
					out ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> targetCallProtocolHandler))
			{
				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture, "Invalid lookup request for unknown target protocol {0}", targetProtocol),
					nameof(targetProtocol));
			}

			// The protocol is passed along so that a handler registered under several protocols
			// knows which one was asked for.
			return await targetCallProtocolHandler.LookupCallTargetAddressAsync(targetProtocol, targetAddress).ConfigureAwait(false);
		}

		public async Task<ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer>> CreateCallAsync(TCallerLeg callerLeg, TCallInfo callInfo)
		{
			// The source handler is fetched only to confirm that the source protocol is
			// registered. The handler itself is discarded, and only the target handler does work
			// for the call.
			if (!this.callProtocolHandlers.TryGetValue(
					callInfo.SourceProtocol,
					out ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> _))
			{
				// The caller leg is rejected before the exception is thrown, so the calling side
				// gets an answer even though this method fails.
				callerLeg.CallRejected();

				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture, "Invalid call request for unknown source protocol {0}", callInfo.SourceProtocol),
					nameof(callInfo));
			}

			// The checks run in order: with both protocols unknown, the source check fires first
			// and the target check is never reached.
			if (!this.callProtocolHandlers.TryGetValue(
					callInfo.TargetProtocol,
					out ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> targetCallProtocolHandler))
			{
				callerLeg.CallRejected();

				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture, "Invalid call request for unknown target protocol {0}", callInfo.TargetProtocol),
					nameof(callInfo));
			}

			TCalleeLeg calleeLeg;
			// Any exception from building the callee leg first rejects the caller leg. It is then
			// rethrown with 'throw;', which keeps the original stack trace.
			try
			{
				calleeLeg = await targetCallProtocolHandler.CreateCallLegForTargetAddressAsync(callInfo).ConfigureAwait(false);
			}
			catch (Exception)
			{
				callerLeg.CallRejected();
				throw;
			}

			// This is reached only once a callee leg exists. The router adds its own constraints,
			// media factory and logger, and uses the correlation context taken from the call info.
			return this.callFactory.CreateCall(callerLeg, calleeLeg, this.offerAnswerConstraints, this.mediaCallFactory, callInfo.CorrelationContext, this.Logger);
		}
	}
}
