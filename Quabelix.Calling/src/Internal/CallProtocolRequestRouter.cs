/*
 * Keeps a thread-safe map from protocol value to handler and uses it to serve lookups and build
 * calls. Each protocol can be registered only once and is never removed, and a request naming an
 * unregistered protocol throws. CreateCallAsync requires both the source and the target protocol
 * to be registered. It asks the target's handler for a callee leg, then hands both legs, with the
 * stored dependencies, correlation context and logger, to the call factory. On every failure
 * before the call exists it first tells the caller leg through CallRejected and then throws.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using Quabelix.Calling.Exceptions;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.Calling.Internal
{
    internal class CallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> :
        ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
        where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        where TCallProtocol : Enum
        where TCallInfo : ICallInfo<TCallProtocol>
    {
        private readonly ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callFactory;
        /// <summary>
        /// Passed through unchanged to each created call; the router never checks offers or answers
        /// itself.
        /// </summary>
        private readonly ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints;
        /// <summary>
        /// Also only forwarded; TCallAnswer serves as its per-call media config type.
        /// </summary>
        private readonly IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory;
        /// <summary>
        /// A concurrent map, so registration and lookups from different threads need no extra
        /// locking. Entries are only added, never replaced or removed.
        /// </summary>
        private readonly ConcurrentDictionary<TCallProtocol, ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo>> callProtocolHandlers =
            new ConcurrentDictionary<TCallProtocol, ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo>>();

        public CallProtocolRequestRouter(
            ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callFactory,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            ILogger logger)
        {
            this.callFactory = callFactory;
            this.offerAnswerConstraints = offerAnswerConstraints;
            this.mediaCallFactory = mediaCallFactory;
            Logger = logger;
        }

        /// <summary>
        /// Only forwarded to created calls; the router logs nothing itself.
        /// </summary>
        private ILogger Logger { get; }

        public void RegisterCallProtocolHandler(TCallProtocol protocol, ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo> callProtocolHandler)
        {
            // Null is rejected up front, so a null handler can never sit in the map and fail later
            // on lookup.
            if (callProtocolHandler == null)
            {
                throw new ArgumentNullException(nameof(callProtocolHandler));
            }

            // TryAdd keeps the first handler for a protocol. Registering the same protocol twice
            // throws on the second call instead of silently replacing the first handler.
            if (!callProtocolHandlers.TryAdd(protocol, callProtocolHandler))
            {
                throw new ArgumentException(
                    String.Format(CultureInfo.InvariantCulture, "Protocol {0} is already registered", protocol),
                    nameof(protocol));
            }
        }

        public async Task<bool> LookupCallTargetAsync(TCallProtocol targetProtocol, string targetAddress)
        {
            // Only the target protocol matters for a lookup. An unregistered protocol throws
            // rather than returning false, so a false result always comes from a handler.
            if (!callProtocolHandlers.TryGetValue(targetProtocol, out var targetCallProtocolHandler))
            {
                throw new ArgumentException(
                    String.Format(CultureInfo.InvariantCulture, "Invalid lookup request for unknown target protocol {0}", targetProtocol),
                    nameof(targetProtocol));
            }

            // The protocol is passed along as well, so a handler instance registered under several
            // protocols can tell which one was asked.
            return await targetCallProtocolHandler.LookupCallTargetAddressAsync(targetProtocol, targetAddress).ConfigureAwait(false);
        }

        public async Task<ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo>> CreateCallAsync(TCallerLeg callerLeg, TCallInfo callInfo)
        {
            // The source handler is never used; it only has to exist. A call from an unregistered
            // protocol is refused before any callee leg is created.
            if (!callProtocolHandlers.TryGetValue(callInfo.SourceProtocol, out _))
            {
                var message = String.Format(
                    CultureInfo.InvariantCulture, "Invalid call request for unknown source protocol {0}", callInfo.SourceProtocol);
                // The caller leg is rejected before the throw, with default disconnect info and
                // the same text as the exception.
                callerLeg.CallRejected(new DisconnectReason<TDisconnectInfo>(message, default));
                throw new ArgumentException(message, nameof(callInfo));
            }

            // The target protocol picks the handler that builds the callee leg.
            if (!callProtocolHandlers.TryGetValue(callInfo.TargetProtocol, out var targetCallProtocolHandler))
            {
                var message = String.Format(
                    CultureInfo.InvariantCulture, "Invalid call request for unknown target protocol {0}", callInfo.TargetProtocol);
                callerLeg.CallRejected(new DisconnectReason<TDisconnectInfo>(message, default));
                throw new ArgumentException(message, nameof(callInfo));
            }

            TCalleeLeg calleeLeg;
            try
            {
                // If creation throws, no callee leg exists, so only the caller leg needs
                // notifying.
                calleeLeg = await targetCallProtocolHandler.CreateCallLegForTargetAddressAsync(callInfo).ConfigureAwait(false);
            }
            catch (CreateCallLegException ex)
            {
                // Only a CreateCallLegException's message reaches the caller leg: for a message X,
                // the reason reads "Failed to create call leg: X".
                var disconnectReason = new DisconnectReason<TDisconnectInfo>(
                    String.Format(CultureInfo.InvariantCulture, "Failed to create call leg: {0}", ex.Message), default);
                callerLeg.CallRejected(disconnectReason);
                // A bare throw rethrows the original exception, with its stack trace, after the
                // caller has been notified.
                throw;
            }
            catch (Exception)
            {
                // Any other exception gives a fixed reason that leaves out its message; the
                // exception is still rethrown unchanged.
                var disconnectReason = new DisconnectReason<TDisconnectInfo>(
                    "Failed to create call leg", default);
                callerLeg.CallRejected(disconnectReason);
                throw;
            }

            // The router does not place the call: PlaceCall needs the caller's media endpoint
            // config and offer, which the router never receives.
            return callFactory.CreateCall<TCallerLeg, TCalleeLeg>(
                callerLeg,
                calleeLeg,
                offerAnswerConstraints,
                mediaCallFactory,
                callInfo.CorrelationContext,
                Logger);
        }
    }
}
