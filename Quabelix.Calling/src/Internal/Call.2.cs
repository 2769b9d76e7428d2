/*
 * Wraps one call connector, created in the constructor from the given factory, and passes
 * PlaceCall, Disconnect and Dispose straight through to it. Its two events are re-raised from the
 * connector's events with this Call as sender. Each forwarding handler is attached to the
 * connector only while the matching event has at least one local subscriber: the first add
 * attaches it and the last remove detaches it. Both events share one lock so these checks and the
 * attach or detach happen together.
 */
using System;
using Quabelix.Logging;

namespace Quabelix.Calling.Internal
{
    /// <summary>
    /// Exposes the typed caller and callee legs, while the untyped connector does the actual call
    /// work.
    /// </summary>
    internal sealed class Call<TCallerLeg, TCalleeLeg, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer>, IDisposable
        where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
    {
        /// <summary>
        /// Built once in the constructor and disposed by Dispose, so this Call owns it.
        /// </summary>
        private readonly ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callConnector;

        public Call(
            TCallerLeg callerLeg,
            TCalleeLeg calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger,
            ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callConnectorFactory)
        {
            CallerLeg = callerLeg;
            CalleeLeg = calleeLeg;
            // The connector receives the same legs, constraints, media factory, context and logger
            // that were passed in; the Call keeps only the legs itself.
            callConnector = callConnectorFactory.CreateCallConnector(
                callerLeg,
                calleeLeg,
                offerAnswerConstraints,
                mediaCallFactory,
                correlationContext,
                logger);
        }

        #region Implementation of ICall<TCallerLeg,TCalleeLeg>

        public TCallerLeg CallerLeg { get; }

        public TCalleeLeg CalleeLeg { get; }

        public event EventHandler<EventArgs> DisconnectInitiated
        {
            add
            {
                // Without this lock two threads adding the first handler could both see no
                // listeners and attach OnDisconnectInitiated twice, so every connector event would
                // be forwarded twice.
                lock (eventLock)
                {
                    var hadListeners = DisconnectInitiatedEventSubscribers != null;
                    // Adding a null handler leaves the list empty, so hasListeners stays false and
                    // the connector is not touched.
                    DisconnectInitiatedEventSubscribers += value;
                    var hasListeners = DisconnectInitiatedEventSubscribers != null;
                    // If we are going from 0 to 1 listeners, then subscribe to the underlying connector event in order to forward it
                    if (!hadListeners && hasListeners)
                    {
                        callConnector.DisconnectInitiated += OnDisconnectInitiated;
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    var hadListeners = DisconnectInitiatedEventSubscribers != null;
                    // Removing a handler that was never added leaves the list unchanged, so
                    // hadListeners equals hasListeners and the connector subscription stays as it
                    // is.
                    DisconnectInitiatedEventSubscribers -= value;
                    var hasListeners = DisconnectInitiatedEventSubscribers != null;
                    // If we are going from 1 to 0 listeners, then unsubscribe from the underlying connector event in order to stop forwarding it
                    if (hadListeners && !hasListeners)
                    {
                        callConnector.DisconnectInitiated -= OnDisconnectInitiated;
                    }
                }
            }
        }

        public event EventHandler<EventArgs> CallLegsDisconnected
        {
            add
            {
                // This is the same lock that guards DisconnectInitiated, so adds and removes on
                // either event run one at a time.
                lock (eventLock)
                {
                    var hadListeners = CallLegsDisconnectedEventSubscribers != null;
                    CallLegsDisconnectedEventSubscribers += value;
                    var hasListeners = CallLegsDisconnectedEventSubscribers != null;
                    // If we are going from 0 to 1 listeners, then subscribe to the underlying connector event in order to forward it
                    if (!hadListeners && hasListeners)
                    {
                        callConnector.CallLegsDisconnected += OnCallLegsDisconnected;
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    var hadListeners = CallLegsDisconnectedEventSubscribers != null;
                    CallLegsDisconnectedEventSubscribers -= value;
                    var hasListeners = CallLegsDisconnectedEventSubscribers != null;
                    // If we are going from 1 to 0 listeners, then unsubscribe from the underlying connector event in order to stop forwarding it
                    if (hadListeners && !hasListeners)
                    {
                        callConnector.CallLegsDisconnected -= OnCallLegsDisconnected;
                    }
                }
            }
        }

        public void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
        {
            callConnector.PlaceCall(callerMediaEndpointConfig, callOffer);
        }

        public void Disconnect()
        {
            callConnector.Disconnect();
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Only the connector is disposed here; the legs stored in CallerLeg and CalleeLeg are not.
        /// </summary>
        public void Dispose()
        {
            callConnector.Dispose();
        }

        #endregion

        #region Event handling

        private readonly object eventLock = new object();

        /// <summary>
        /// These fields hold only the local subscribers; the connector ever sees at most one
        /// handler per event, OnDisconnectInitiated or OnCallLegsDisconnected.
        /// </summary>
        private event EventHandler<EventArgs> DisconnectInitiatedEventSubscribers;
        private event EventHandler<EventArgs> CallLegsDisconnectedEventSubscribers;

        private void OnDisconnectInitiated(object sender, EventArgs e)
        {
            // The connector's sender and arguments are dropped, so listeners get this Call and
            // EventArgs.Empty. The null-conditional reads the field once, so a remove that empties
            // the list between the check and the call cannot cause a null invocation.
            DisconnectInitiatedEventSubscribers?.Invoke(this, EventArgs.Empty);
        }

        private void OnCallLegsDisconnected(object sender, EventArgs e)
        {
            // As with OnDisconnectInitiated, listeners get this Call as sender, not the connector.
            CallLegsDisconnectedEventSubscribers?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
