using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Drives the caller and callee legs through two flag-based state machines; every handler and
    /// command runs on one serialized action queue, so state fields are only touched one action at
    /// a time.
    /// </summary>
    public sealed class GatewayCallConnector : ThreadSafeDisposable, IGatewayCallConnector
    {
        private const int CallLegsTotal = 2;

        private readonly IPmxMediaService mediaCallFactory;
        private readonly ICallerLeg callerLeg;
        private readonly ICalleeLeg calleeLeg;
        private readonly ISerializedActionQueueFactory actionQueueFactory;
        private readonly ISerializedActionQueue actionQueue;
        private readonly IActionDelegateWrapper delegateWrapper;

        /// <summary>
        /// Null until the callee answers with an acceptable media answer; teardown and Dispose
        /// check for null because the call can end before that.
        /// </summary>
        private IMediaCall<IMediaCallLeg, IMediaCallLeg> mediaCall;
        /// <summary>
        /// Counts legs that reported their media endpoint configured; media is connected only when
        /// this reaches CallLegsTotal.
        /// </summary>
        private int numCallLegsConfiguredMedia;
        /// <summary>
        /// Counts legs that reached Disconnected; CallLegsDisconnected is raised when this reaches
        /// CallLegsTotal.
        /// </summary>
        private int numCallLegsDisconnected;
        /// <summary>
        /// Guards SetDisconnecting so media shutdown and DisconnectInitiated happen at most once,
        /// whichever side starts the teardown.
        /// </summary>
        private bool disconnecting;
        private CallerState callerState = CallerState.WaitingForCallOutcome;
        private CalleeState calleeState = CalleeState.Idle;

        private ILogger Logger { get; } = NullLogger.Instance;

        public GatewayCallConnector(
            ICallerLeg callerLeg,
            ICalleeLeg calleeLeg,
            IPmxMediaService mediaCallFactory,
            CorrelationContext correlationContext,
            ISerializedActionQueueFactory actionQueueFactory,
            ILogger logger)
        {
            this.callerLeg = callerLeg;
            this.calleeLeg = calleeLeg;
            this.mediaCallFactory = mediaCallFactory;
            CorrelationContext = correlationContext;
            this.actionQueueFactory = actionQueueFactory;
            Logger = logger;

            actionQueue = actionQueueFactory.Create();
            delegateWrapper = new ActionDelegateWrapper(SerializeAction);

            // Each leg event is wrapped so its handler is queued on the action queue rather than
            // run on the raising thread.
            callerLeg.MediaEndpointConfigured += delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnMediaEndpointConfigured).Invoke;
            callerLeg.CallConnectedAck += delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnCallConnectedAck).Invoke;
            callerLeg.Disconnecting += delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnDisconnecting).Invoke;
            callerLeg.Disconnected += delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnDisconnected).Invoke;
            calleeLeg.MediaEndpointConfigured += delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnMediaEndpointConfigured).Invoke;
            calleeLeg.Disconnecting += delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnDisconnecting).Invoke;
            calleeLeg.Disconnected += delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnDisconnected).Invoke;
        }

        public event EventHandler<EventArgs> DisconnectInitiated;

        public event EventHandler<EventArgs> CallLegsDisconnected;

        private CorrelationContext CorrelationContext { get; }

        public void PlaceCall(MediaProtocol callerMediaProtocol, MediaOffer mediaOffer)
        {
            SerializeAction(() =>
            {
                Logger.Trace()
                    .Message(nameof(PlaceCall))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .Add("CallerMediaProtocol", callerMediaProtocol)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                CalleeLeg_COMMAND_PlaceCall(callerMediaProtocol, mediaOffer);
            });
        }

        public void Disconnect()
        {
            SerializeAction(() =>
            {
                Logger.Trace()
                    .Message(nameof(Disconnect))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(disconnectedByParent: true);
                CallerLeg_COMMAND_Disconnect();
                CalleeLeg_COMMAND_Disconnect();
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logger.Debug().Message("Disposing").SetCorrelationContext(CorrelationContext).Write();
                if (mediaCall != null)
                {
                    mediaCallFactory.ReleaseMediaCall(mediaCall);
                }

                actionQueueFactory.Release(actionQueue);
            }
        }

        private static bool VerifyMediaOfferAnswer(MediaOffer mediaOffer, MediaAnswer mediaAnswer)
        {
            // check that the media answer can be accommodated by the offer
            if (mediaAnswer.NumVideoSendStreams < 0 || mediaAnswer.NumVideoRecvStreams < 0)
            {
                return false;
            }

            if (mediaAnswer.NumVideoSendStreams > mediaOffer.MaxVideoSendStreams)
            {
                return false;
            }

            if (mediaAnswer.NumVideoRecvStreams > mediaOffer.MaxVideoRecvStreams)
            {
                return false;
            }

            return true;
        }

        private void SerializeAction(Action action)
        {
            actionQueue.InvokeActionAsync(action).ForgetAndLogException(Logger, null, CorrelationContext);
        }

        /// <summary>
        /// Tries to transition the caller state
        /// </summary>
        /// <param name="fromState">the state to transition from</param>
        /// <param name="toState">the state to transition to</param>
        /// <returns>true if the transition occurred, otherwise false</returns>
        private bool TryTransitionCallerState(CallerState fromState, CallerState toState)
        {
            // A value with exactly one bit set (or zero) gives zero here, e.g. 4 & 3 = 0 but 6 & 5
            // = 4, so toState can't be a combined mask.
            Debug.Assert(((int)toState & ((int)toState - 1)) == 0, "toState must be a single state");
            // fromState may be a mask such as NotDisconnecting, so any current state with a
            // matching bit allows the transition.
            if ((callerState & fromState) != 0)
            {
                callerState = toState;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to transition the callee state
        /// </summary>
        /// <param name="fromState">the state to transition from</param>
        /// <param name="toState">the state to transition to</param>
        /// <returns>true if the transition occurred, otherwise false</returns>
        private bool TryTransitionCalleeState(CalleeState fromState, CalleeState toState)
        {
            Debug.Assert(((int)toState & ((int)toState - 1)) == 0, "toState must be a single state");
            if ((calleeState & fromState) != 0)
            {
                calleeState = toState;
                return true;
            }

            return false;
        }

        private void BothCallLegsDisconnected()
        {
            Logger.Info()
                .Message("Both call legs have disconnected")
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // no longer interested in legs events
            callerLeg.MediaEndpointConfigured -= delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnMediaEndpointConfigured).Invoke;
            callerLeg.CallConnectedAck -= delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnCallConnectedAck).Invoke;
            callerLeg.Disconnecting -= delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnDisconnecting).Invoke;
            callerLeg.Disconnected -= delegateWrapper.Wrap<object, EventArgs>(CallerLeg_COMMAND_OnDisconnected).Invoke;
            calleeLeg.MediaEndpointConfigured -= delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnMediaEndpointConfigured).Invoke;
            calleeLeg.Disconnecting -= delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnDisconnecting).Invoke;
            calleeLeg.Disconnected -= delegateWrapper.Wrap<object, EventArgs>(CalleeLeg_COMMAND_OnDisconnected).Invoke;
            // Raised only after both legs reached Disconnected and leg events were unsubscribed,
            // so no leg event can arrive after this from these subscriptions.
            CallLegsDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// disconnectedByParent is true when the owner called Disconnect; then DisconnectInitiated
        /// is not raised back to it.
        /// </summary>
        private void SetDisconnecting(bool disconnectedByParent)
        {
            if (disconnecting)
            {
                return;
            }

            Logger.Info()
                .Message("Initiating call connector disconnect")
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            disconnecting = true;

            // shutdown media
            mediaCall?.Disconnect();

            if (disconnectedByParent == false)
            {
                DisconnectInitiated?.Invoke(this, EventArgs.Empty);
            }
        }

        private void CallLegReadyToConnectMedia()
        {
            ++numCallLegsConfiguredMedia;
            // The second configured leg triggers the media connect; only the caller is told media
            // is ready here, and the callee follows after the caller acknowledges the connection.
            if (numCallLegsConfiguredMedia == CallLegsTotal)
            {
                mediaCall.Connect();
                CallerLeg_COMMAND_SetMediaReady();
            }
            else
            {
                Debug.Assert(numCallLegsConfiguredMedia < CallLegsTotal, $"only {CallLegsTotal} call legs should be connected");
            }
        }

        private void CallLegDisconnected()
        {
            ++numCallLegsDisconnected;
            // Each leg's SetDisconnected transition succeeds only once, so this count reaches
            // CallLegsTotal exactly once.
            if (numCallLegsDisconnected == CallLegsTotal)
            {
                // both legs in disconnected state
                BothCallLegsDisconnected();
            }
            else
            {
                Debug.Assert(numCallLegsDisconnected < CallLegsTotal, $"only {CallLegsTotal} call legs should be disconnected");
            }
        }

        // CALLEE LEG COMMANDS

        [Flags]
        private enum CalleeState
        {
            None = 0,
            Idle = 1 << 0,
            // PlaceCall was submitted to the callee leg. Upon success the callee
            // state will become EstablishingAnsweredCall
            PlacingCall = 1 << 1,
            EstablishingAnsweredCall = 1 << 2,
            ConfiguringMediaEndpoint = 1 << 3,
            MediaEndpointConfigured = 1 << 4,
            Connected = 1 << 5,
            Disconnecting = 1 << 6,
            Disconnected = 1 << 7,
            /// <summary>
            /// All bits except Disconnecting and Disconnected, used as a fromState mask for the
            /// states in which a disconnect can still start.
            /// </summary>
            NotDisconnecting = ~(Disconnecting | Disconnected),
            /// <summary>
            /// All bits except Disconnected, so a leg already Disconnected can't be counted twice.
            /// </summary>
            NotDisconnected = ~Disconnected,
        }

        private void CalleeLeg_COMMAND_PlaceCall(MediaProtocol callerMediaProtocol, MediaOffer mediaOffer)
        {
            if (TryTransitionCalleeState(CalleeState.Idle, CalleeState.PlacingCall))
            {
                // The placement runs off the queue; its outcome is posted back through
                // SerializeAction so state is only changed on the queue.
                _ = CallPlaceCall();

                async Task CallPlaceCall()
                {
                    PlaceCallResult calleeResult;
                    try
                    {
                        calleeResult = await calleeLeg.PlaceCallAsync(mediaOffer).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        SerializeAction(() => CalleeLeg_COMMAND_OnPlaceCallFailed(callerMediaProtocol, mediaOffer, ex));
                        return;
                    }

                    SerializeAction(() => CalleeLeg_COMMAND_OnPlaceCallSucceeded(callerMediaProtocol, mediaOffer, calleeResult));
                }
            }
        }

        private void CalleeLeg_COMMAND_OnPlaceCallSucceeded(MediaProtocol callerMediaProtocol, MediaOffer mediaOffer, PlaceCallResult calleeResult)
        {
            Logger.Trace()
                .Message(nameof(CalleeLeg_COMMAND_OnPlaceCallSucceeded))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // Fails if the callee was disconnected while placing, so a late answer is ignored.
            if (TryTransitionCalleeState(CalleeState.PlacingCall, CalleeState.EstablishingAnsweredCall))
            {
                MediaProtocol calleeMediaProtocol = calleeResult.CalleeMediaProtocol;
                MediaAnswer mediaAnswer = calleeResult.MediaAnswer;
                // The answer must fit the offer, e.g. an offer of at most 2 send streams rejects
                // an answer with 3.
                if (VerifyMediaOfferAnswer(mediaOffer, mediaAnswer) == false)
                {
                    // don't accept using answer
                    CallerLeg_COMMAND_Disconnect();
                    Debug.Assert(false);
                    return;
                }

                CallerLeg_COMMAND_OnCallAnswered(mediaAnswer);

                var mediaCallLegInfo = new MediaCallLegInfo(callerMediaProtocol, mediaAnswer.NumVideoSendStreams, mediaAnswer.NumVideoRecvStreams);
                // Send and receive counts are swapped for the callee side: what the caller sends,
                // the callee receives.
                var calleeMediaCallLegInfo = new MediaCallLegInfo(calleeMediaProtocol, mediaAnswer.NumVideoRecvStreams, mediaAnswer.NumVideoSendStreams);
                mediaCall = mediaCallFactory.CreateMediaCall(mediaCallLegInfo, calleeMediaCallLegInfo);

                // configure the media endpoints per leg
                CallerLeg_COMMAND_ConfigureMediaEndpoint();
                CalleeLeg_COMMAND_ConfigureMediaEndpoint();
            }
        }

        private void CalleeLeg_COMMAND_OnPlaceCallFailed(MediaProtocol callerMediaProtocol, MediaOffer mediaOffer, Exception ex)
        {
            Logger.Warn()
                .Message("Failed to place call")
                .Exception(ex)
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // A failed placement is handled as the callee leg disconnecting, which also tears down
            // the caller leg.
            CalleeLeg_COMMAND_SetDisconnected();
        }

        private void CalleeLeg_COMMAND_ConfigureMediaEndpoint()
        {
            if (TryTransitionCalleeState(CalleeState.EstablishingAnsweredCall, CalleeState.ConfiguringMediaEndpoint))
            {
                calleeLeg.ConfigureMediaEndpoint(mediaCall.CalleeMediaEndpoint);
            }
        }

        private void CalleeLeg_COMMAND_OnMediaEndpointConfigured(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CalleeLeg_COMMAND_OnMediaEndpointConfigured))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            if (TryTransitionCalleeState(CalleeState.ConfiguringMediaEndpoint, CalleeState.MediaEndpointConfigured))
            {
                CallLegReadyToConnectMedia();
            }
        }

        private void CalleeLeg_COMMAND_SetMediaReady()
        {
            if (TryTransitionCalleeState(CalleeState.MediaEndpointConfigured, CalleeState.Connected))
            {
                calleeLeg.MediaEndpointReadyToReceive();
            }
        }

        private void CalleeLeg_COMMAND_Disconnect()
        {
            // From Idle no call was placed, so the leg is asked to disconnect and is marked
            // Disconnected at once instead of waiting for its Disconnected event.
            if (TryTransitionCalleeState(CalleeState.Idle, CalleeState.Disconnecting))
            {
                calleeLeg.Disconnect();
                CalleeLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
            {
                // PlacingCall, EstablishingAnsweredCall, ConfiguringMediaEndpoint, MediaEndpointConfigured or Connected
                calleeLeg.Disconnect();
            }
        }

        private void CalleeLeg_COMMAND_OnDisconnecting(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CalleeLeg_COMMAND_OnDisconnecting))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // Only the first report of a disconnect spreads the teardown to the caller leg.
            if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
            {
                SetDisconnecting(disconnectedByParent: false);
                CallerLeg_COMMAND_Disconnect();
            }
        }

        private void CalleeLeg_COMMAND_OnDisconnected(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CalleeLeg_COMMAND_OnDisconnected))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            CalleeLeg_COMMAND_SetDisconnected();
        }

        private void CalleeLeg_COMMAND_SetDisconnected()
        {
            if (TryTransitionCalleeState(CalleeState.NotDisconnected, CalleeState.Disconnected))
            {
                Logger.Info()
                    .Message("Callee leg is disconnected")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                // Whichever leg disconnects first marks the connector disconnecting and
                // disconnects the other leg.
                SetDisconnecting(disconnectedByParent: false);
                CallerLeg_COMMAND_Disconnect();
                CallLegDisconnected();
            }
        }

        // CALLER LEG COMMANDS

        [Flags]
        private enum CallerState
        {
            None = 0,
            // waiting for callee leg to provide call outcome
            WaitingForCallOutcome = 1 << 0,
            EstablishingAnsweredCall = 1 << 1,
            ConfiguringMediaEndpoint = 1 << 2,
            MediaEndpointConfigured = 1 << 3,
            MediaEndpointReady = 1 << 4,
            Connected = 1 << 5,
            Disconnecting = 1 << 6,
            Disconnected = 1 << 7,
            NotDisconnecting = ~(Disconnecting | Disconnected),
            NotDisconnected = ~Disconnected,
        }

        private void CallerLeg_COMMAND_OnCallAnswered(MediaAnswer mediaAnswer)
        {
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.EstablishingAnsweredCall))
            {
                callerLeg.CallAnswered(mediaAnswer);
            }
        }

        private void CallerLeg_COMMAND_ConfigureMediaEndpoint()
        {
            if (TryTransitionCallerState(CallerState.EstablishingAnsweredCall, CallerState.ConfiguringMediaEndpoint))
            {
                callerLeg.ConfigureMediaEndpoint(mediaCall.CallerMediaEndpoint);
            }
        }

        private void CallerLeg_COMMAND_OnMediaEndpointConfigured(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CallerLeg_COMMAND_OnMediaEndpointConfigured))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            if (TryTransitionCallerState(CallerState.ConfiguringMediaEndpoint, CallerState.MediaEndpointConfigured))
            {
                CallLegReadyToConnectMedia();
            }
        }

        private void CallerLeg_COMMAND_SetMediaReady()
        {
            if (TryTransitionCallerState(CallerState.MediaEndpointConfigured, CallerState.MediaEndpointReady))
            {
                callerLeg.MediaEndpointReadyToReceive();
            }
        }

        private void CallerLeg_COMMAND_OnCallConnectedAck(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CallerLeg_COMMAND_OnCallConnectedAck))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // The callee is told media is ready only after the caller acknowledges the connection.
            if (TryTransitionCallerState(CallerState.MediaEndpointReady, CallerState.Connected))
            {
                CalleeLeg_COMMAND_SetMediaReady();
            }
        }

        private void CallerLeg_COMMAND_Disconnect()
        {
            // Before an answer the caller call is rejected, not hung up, and the leg is marked
            // Disconnected without waiting for an event.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.Disconnecting))
            {
                callerLeg.CallRejected();
                CallerLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
            {
                // EstablishingAnsweredCall, ConfiguringMediaEndpoint, MediaEndpointConfigured, MediaEndpointReady, Connected
                callerLeg.Disconnect();
            }
        }

        private void CallerLeg_COMMAND_OnDisconnecting(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CallerLeg_COMMAND_OnDisconnecting))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // A caller hanging up before the answer moves straight to Disconnected; this also
            // disconnects the callee via SetDisconnected.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.Disconnecting))
            {
                CallerLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
            {
                // EstablishingAnsweredCall, ConfiguringMediaEndpoint, MediaEndpointConfigured, MediaEndpointReady, Connected
                SetDisconnecting(disconnectedByParent: false);
                CalleeLeg_COMMAND_Disconnect();
            }
        }

        private void CallerLeg_COMMAND_OnDisconnected(object sender, EventArgs e)
        {
            Logger.Trace()
                .Message(nameof(CallerLeg_COMMAND_OnDisconnected))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            CallerLeg_COMMAND_SetDisconnected();
        }

        private void CallerLeg_COMMAND_SetDisconnected()
        {
            if (TryTransitionCallerState(CallerState.NotDisconnected, CallerState.Disconnected))
            {
                Logger.Info()
                    .Message("Caller leg is disconnected")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(disconnectedByParent: false);
                CalleeLeg_COMMAND_Disconnect();
                CallLegDisconnected();
            }
        }
    }
}
