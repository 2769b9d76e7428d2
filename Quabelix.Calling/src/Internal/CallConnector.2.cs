/*
 * Joins a caller leg to a callee leg. It places the call on the callee, checks the answer against
 * the offer-answer constraints, passes the answer to the caller, builds a media call from both
 * endpoint configs, and has each leg configure its endpoint before the media is connected. Every
 * public method and every subscribed leg event goes through the reactor's SerializeAction. Two
 * flag-enum state machines, one per leg, gate each step, and a step whose transition fails does
 * nothing. Once both endpoints are configured, the caller is told media is ready first; the callee
 * is told only after the caller raises CallConnectedAck. Teardown from either leg, from a failure
 * or from Disconnect spreads to the other leg, and CallLegsDisconnected is raised when both legs
 * have been counted as disconnected.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Calling.Exceptions;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.Calling.Internal
{
    /// <summary>
    /// Each instance handles one call: no transition shown ever returns a leg to Idle or
    /// WaitingForCallOutcome.
    /// </summary>
    internal sealed class CallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        : ThreadSafeDisposable,
          ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
    {
        /// <summary>
        /// Both counters are compared with this value. Two configured endpoints trigger
        /// mediaCall.Connect, and two disconnected legs trigger BothCallLegsDisconnected.
        /// </summary>
        private const int CallLegsTotal = 2;

        /// <summary>
        /// Caller progress, one bit per state. The caller never places a call: it starts in
        /// WaitingForCallOutcome and is then either answered or rejected.
        /// </summary>
        [Flags]
        private enum CallerState
        {
            None                    = 0,
            WaitingForCallOutcome   = 1 << 0,
            EstablishingAnsweredCall= 1 << 1,
            ConfiguringMediaEndpoint= 1 << 2,
            MediaEndpointConfigured = 1 << 3,
            MediaEndpointReady      = 1 << 4,
            Connected               = 1 << 5,
            Disconnecting           = 1 << 6,
            Disconnected            = 1 << 7,

            /// <summary>
            /// NotDisconnecting has every bit set except Disconnecting and Disconnected, and
            /// NotDisconnected every bit except Disconnected. The connector passes them as
            /// from-states where a step applies in any state before teardown, or in any state
            /// before the end.
            /// </summary>
            NotDisconnecting = ~(Disconnecting | Disconnected),
            NotDisconnected = ~Disconnected
        }

        /// <summary>
        /// Callee progress. Unlike the caller, the callee starts Idle and has no MediaEndpointReady
        /// step: it goes from MediaEndpointConfigured straight to Connected once the caller
        /// acknowledges.
        /// </summary>
        [Flags]
        private enum CalleeState
        {
            None                    = 0,
            Idle                    = 1 << 0,
            PlacingCall             = 1 << 1,
            EstablishingAnsweredCall= 1 << 2,
            ConfiguringMediaEndpoint= 1 << 3,
            MediaEndpointConfigured = 1 << 4,
            Connected               = 1 << 5,
            Disconnecting           = 1 << 6,
            Disconnected            = 1 << 7,

            NotDisconnecting = ~(Disconnecting | Disconnected),
            NotDisconnected = ~Disconnected
        }

        private readonly ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callerLeg;
        private readonly ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> calleeLeg;
        private readonly ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints;
        private readonly IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory;
        private readonly IMiniReactor reactor;
        private readonly IActionDelegateWrapper delegateWrapper;

        /// <summary>
        /// Null until CreateMediaCall succeeds, so the disconnect and dispose paths use ?. while
        /// the configure and connect steps, which run only after creation, dereference it directly.
        /// </summary>
        private IMediaCall<TMediaEndpoint> mediaCall;
        /// <summary>
        /// Incremented once for each leg whose MediaEndpointConfigured transition succeeds;
        /// reaching CallLegsTotal connects the media call.
        /// </summary>
        private int numCallLegsConfiguredMedia;
        /// <summary>
        /// Incremented once for each leg that reaches Disconnected; reaching CallLegsTotal finishes
        /// the connector.
        /// </summary>
        private int numCallLegsDisconnected;
        /// <summary>
        /// One-shot flag that lets SetDisconnecting run its body only the first time, whoever
        /// starts the teardown.
        /// </summary>
        private bool disconnecting;

        private readonly SimpleFsm<CallerState> callerFsm = new SimpleFsm<CallerState>(
            CallerState.WaitingForCallOutcome
        );

        private readonly SimpleFsm<CalleeState> calleeFsm = new SimpleFsm<CalleeState>(
            CalleeState.Idle
        );

        private CorrelationContext CorrelationContext { get; }
        private ILogger Logger { get; }

        public CallConnector(
            ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callerLeg,
            ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger,
            IMiniReactorFactory reactorFactory
        )
        {
            this.callerLeg = callerLeg;
            this.calleeLeg = calleeLeg;
            this.offerAnswerConstraints = offerAnswerConstraints;
            this.mediaCallFactory = mediaCallFactory;
            CorrelationContext = correlationContext;
            Logger = logger;

            // One reactor per connector. The public methods, the wrapped leg event handlers and
            // the place-call continuation all enter the connector's logic through it.
            reactor = reactorFactory.Create();
            // Each wrapped leg event handler is handed to SerializeAction when it fires, the same
            // path the public methods take.
            delegateWrapper = new ActionDelegateWrapper(action => SerializeAction(()=> action()));

            // These subscriptions are removed in BothCallLegsDisconnected with fresh Wrap calls.
            // C# removes only a delegate equal to the one added, so that removal depends on Wrap
            // giving back an equal wrapper for the same handler.
            callerLeg.MediaEndpointConfigured += delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnMediaEndpointConfigured
            ).Invoke;

            callerLeg.CallConnectedAck += delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnCallConnectedAck
            ).Invoke;

            callerLeg.Disconnecting += delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnDisconnecting
            ).Invoke;

            callerLeg.Disconnected += delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnDisconnected
            ).Invoke;

            calleeLeg.MediaEndpointConfigured += delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnMediaEndpointConfigured
            ).Invoke;

            calleeLeg.Disconnecting += delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnDisconnecting
            ).Invoke;

            calleeLeg.Disconnected += delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnDisconnected
            ).Invoke;
        }

        /// <summary>
        /// Raised from SetDisconnecting only when teardown starts inside the connector: a leg
        /// event, a failed place call, an invalid answer or a media call failure. It is never
        /// raised when Disconnect started the teardown.
        /// </summary>
        public event EventHandler<EventArgs> DisconnectInitiated;
        /// <summary>
        /// Raised once, from BothCallLegsDisconnected, after both legs reach Disconnected and all
        /// leg handlers have been detached.
        /// </summary>
        public event EventHandler<EventArgs> CallLegsDisconnected;

        /// <summary>
        /// Returns once the work is queued to the reactor. The call is placed only if the callee is
        /// still Idle, and nothing returns it to Idle, so a repeated PlaceCall, or one made after
        /// Disconnect, has no effect.
        /// </summary>
        public void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
        {
            SerializeAction(() =>
            {
                Logger.Trace()
                    .Message(nameof(PlaceCall))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                CalleeLeg_COMMAND_PlaceCall(callerMediaEndpointConfig, callOffer);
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

                // Passing true marks the teardown as requested by the owner, so
                // DisconnectInitiated is not raised back to it. If an internal teardown already
                // began, this returns early and only the leg commands below run.
                SetDisconnecting(true);

                // Caller first, then callee. Each command uses its leg's current state to choose
                // between an immediate reject or disconnect and a plain Disconnect that finishes
                // later.
                CallerLeg_COMMAND_Disconnect();
                CalleeLeg_COMMAND_Disconnect();
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logger.Debug()
                    .Message("Disposing")
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                // Only the media call is released here. Leg event subscriptions are removed in
                // BothCallLegsDisconnected, and the legs are not disposed by this method.
                mediaCall?.Dispose();
            }
        }

        private void SerializeAction(Action action)
        {
            reactor.SerializeAction(action);
        }

        /// <summary>
        /// PlaceCallTaskContinuation uses this overload so that it can await the place-call task
        /// inside the serialized action.
        /// </summary>
        private void SerializeAction(Func<Task> action)
        {
            reactor.SerializeAction(action);
        }

        /// <summary>
        /// Thin wrappers over the per-leg SimpleFsm. Every command below acts only when its
        /// transition returns true.
        /// </summary>
        private bool TryTransitionCallerState(CallerState fromState, CallerState toState)
        {
            return callerFsm.TryTransitionState(fromState, toState);
        }

        private bool TryTransitionCalleeState(CalleeState fromState, CalleeState toState)
        {
            return calleeFsm.TryTransitionState(fromState, toState);
        }

        /// <summary>
        /// Reached once, from CallLegDisconnected, when the second leg reaches Disconnected. It
        /// detaches every handler attached in the constructor before telling the owner through
        /// CallLegsDisconnected.
        /// </summary>
        private void BothCallLegsDisconnected()
        {
            Logger.Info()
                .Message("Both call legs have disconnected")
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            callerLeg.MediaEndpointConfigured -= delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnMediaEndpointConfigured
            ).Invoke;

            callerLeg.CallConnectedAck -= delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnCallConnectedAck
            ).Invoke;

            callerLeg.Disconnecting -= delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnDisconnecting
            ).Invoke;

            callerLeg.Disconnected -= delegateWrapper.Wrap<object, EventArgs>(
                CallerLeg_COMMAND_OnDisconnected
            ).Invoke;

            calleeLeg.MediaEndpointConfigured -= delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnMediaEndpointConfigured
            ).Invoke;

            calleeLeg.Disconnecting -= delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnDisconnecting
            ).Invoke;

            calleeLeg.Disconnected -= delegateWrapper.Wrap<object, EventArgs>(
                CalleeLeg_COMMAND_OnDisconnected
            ).Invoke;

            CallLegsDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Connector-wide teardown, separate from the per-leg state machines. Example: after a
        /// PlaceCallException, the callee's SetDisconnected calls this with false and
        /// DisconnectInitiated is raised; the caller's SetDisconnected then calls it again and
        /// returns at the flag check.
        /// </summary>
        private void SetDisconnecting(bool disconnectedByParent)
        {
            if (disconnecting)
                return;

            Logger.Info()
                .Message("Initiating call connector disconnect")
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            disconnecting = true;

            // Callers of this method invoke it before their leg disconnect commands, so the media
            // call is disconnected ahead of those commands.
            mediaCall?.Disconnect();

            if (!disconnectedByParent)
            {
                DisconnectInitiated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called once per leg from its MediaEndpointConfigured handler. Example: the callee
        /// reports first, the count becomes 1 and nothing happens. The caller reports next, the
        /// count becomes 2, the media call is connected, and only the caller is told media is
        /// ready.
        /// </summary>
        private void CallLegReadyToConnectMedia()
        {
            ++numCallLegsConfiguredMedia;

            if (numCallLegsConfiguredMedia != CallLegsTotal)
            {
                // Debug.Assert is compiled only into debug builds, so in a release build an extra
                // call simply does nothing.
                Debug.Assert(numCallLegsConfiguredMedia < CallLegsTotal,
                    string.Format("only {0} call legs should be connected", CallLegsTotal));
            }
            else
            {
                // mediaCall is non-null here, because endpoints are configured only after
                // CreateMediaCall has returned.
                mediaCall.Connect();

                CallerLeg_COMMAND_SetMediaReady();
            }
        }

        /// <summary>
        /// Called from each leg's SetDisconnected, only after that leg's transition to Disconnected
        /// succeeds. The second call finishes the connector.
        /// </summary>
        private void CallLegDisconnected()
        {
            ++numCallLegsDisconnected;

            if (numCallLegsDisconnected == CallLegsTotal)
            {
                BothCallLegsDisconnected();
            }
            else
            {
                Debug.Assert(numCallLegsDisconnected < CallLegsTotal,
                    string.Format("only {0} call legs should be disconnected", CallLegsTotal));
            }
        }

        /// <summary>
        /// The continuation has no OnlyOn option, so it runs whether the task succeeded, faulted or
        /// was canceled. It runs synchronously on the default scheduler and only queues work to the
        /// reactor, so leg completion never runs connector state changes directly.
        /// </summary>
        private void CalleeLeg_COMMAND_PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
        {
            if (TryTransitionCalleeState(CalleeState.Idle, CalleeState.PlacingCall))
            {
                calleeLeg.PlaceCallAsync(callOffer)
                    .ContinueWith(
                        placeCallTask => PlaceCallTaskContinuation(
                            callerMediaEndpointConfig, callOffer, placeCallTask
                        ),
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.DenyChildAttach,
                        TaskScheduler.Default
                    );
            }
        }

        private void PlaceCallTaskContinuation(
            TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer,
            Task<(TMediaEndpointConfig mediaEndpointConfig, TCallAnswer callAnswer)> placeCallTask)
        {
            SerializeAction(async () =>
            {
                TMediaEndpointConfig calleeMediaEndpointConfig;
                TCallAnswer callAnswer;

                // Awaiting the finished task rethrows its fault unwrapped rather than as an
                // AggregateException, so the PlaceCallException catch can match it. A canceled
                // task surfaces as OperationCanceledException and takes the general branch.
                try
                {
                    (calleeMediaEndpointConfig, callAnswer) =
                        await placeCallTask.ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (PlaceCallException ex)
                {
                    Logger.Warn()
                        .Message("Failed to place call")
                        .Exception(ex)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    // Expected failure. Example: the callee moves from PlacingCall to
                    // Disconnected; inside that step the caller, still WaitingForCallOutcome, is
                    // sent CallRejected and also reaches Disconnected. The caller is counted first
                    // and the callee second, so CallLegsDisconnected fires before this action
                    // returns.
                    CalleeLeg_COMMAND_SetDisconnected();
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error()
                        .Message("Got unexpected exception while placing call")
                        .Exception(ex)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    CalleeLeg_COMMAND_SetDisconnected();
                    // Same teardown as the expected failure, but the exception is then rethrown
                    // out of the serialized async action.
                    throw;
                }

                CalleeLeg_COMMAND_OnPlaceCallSucceeded(
                    callerMediaEndpointConfig, calleeMediaEndpointConfig, callOffer, callAnswer
                );
            });
        }

        /// <summary>
        /// Runs in the reactor after a successful place call. The callee must still be in
        /// PlacingCall, so an answer that arrives after the callee has moved on, for example into
        /// teardown, is dropped.
        /// </summary>
        private void CalleeLeg_COMMAND_OnPlaceCallSucceeded(
            TMediaEndpointConfig callerMediaEndpointConfig, TMediaEndpointConfig calleeMediaEndpointConfig,
            TCallOffer callOffer, TCallAnswer callAnswer)
        {
            Logger.Trace()
                .Message(nameof(CalleeLeg_COMMAND_OnPlaceCallSucceeded))
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            if (TryTransitionCalleeState(CalleeState.PlacingCall, CalleeState.EstablishingAnsweredCall))
            {
                if (!offerAnswerConstraints.VerifyAnswer(callOffer, callAnswer))
                {
                    Logger.Error()
                        .Message("Answer is invalid with respect to offer-answer constraints")
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    // The caller is still WaitingForCallOutcome, so its Disconnect command rejects
                    // it with CallRejected. The callee, now EstablishingAnsweredCall, gets a plain
                    // Disconnect.
                    SetDisconnecting(disconnectedByParent: false);

                    CallerLeg_COMMAND_Disconnect();
                    CalleeLeg_COMMAND_Disconnect();
                }
                else
                {
                    // The caller learns the answer before the media call exists. If creation then
                    // fails, the caller has already left WaitingForCallOutcome, so it is sent
                    // Disconnect rather than CallRejected.
                    CallerLeg_COMMAND_OnCallAnswered(callAnswer);

                    try
                    {
                        mediaCall = mediaCallFactory.CreateMediaCall(
                            callerMediaEndpointConfig, calleeMediaEndpointConfig, callAnswer
                        );
                    }
                    catch (Exception ex)
                    {
                        Logger.Error()
                            .Message("Failed to create media call")
                            .Exception(ex)
                            .Add("CallerLeg", callerLeg)
                            .Add("CalleeLeg", calleeLeg)
                            .SetCorrelationContext(CorrelationContext)
                            .Write();

                        SetDisconnecting(disconnectedByParent: false);

                        CallerLeg_COMMAND_Disconnect();
                        CalleeLeg_COMMAND_Disconnect();

                        // Rethrown after both legs were told to disconnect, so the endpoint
                        // configuration below never runs without a media call.
                        throw;
                    }

                    // Both endpoints come from the same media call, and the legs may report
                    // MediaEndpointConfigured in either order.
                    CallerLeg_COMMAND_ConfigureMediaEndpoint();
                    CalleeLeg_COMMAND_ConfigureMediaEndpoint();
                }
            }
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

            // The transition guard keeps a repeated or early event from incrementing
            // numCallLegsConfiguredMedia.
            if (TryTransitionCalleeState(CalleeState.ConfiguringMediaEndpoint, CalleeState.MediaEndpointConfigured))
            {
                CallLegReadyToConnectMedia();
            }
        }

        /// <summary>
        /// Last callee step, reached only from the caller's CallConnectedAck.
        /// </summary>
        private void CalleeLeg_COMMAND_SetMediaReady()
        {
            if (TryTransitionCalleeState(CalleeState.MediaEndpointConfigured, CalleeState.Connected))
            {
                calleeLeg.MediaEndpointReadyToReceive();
            }
        }

        private void CalleeLeg_COMMAND_Disconnect()
        {
            // An Idle callee never had a call placed, so it is told to disconnect and marked
            // Disconnected at once. Any other live callee only moves to Disconnecting and is
            // finished later through CalleeLeg_COMMAND_SetDisconnected, for example from its
            // Disconnected event.
            if (TryTransitionCalleeState(CalleeState.Idle, CalleeState.Disconnecting))
            {
                calleeLeg.Disconnect();

                CalleeLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
            {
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

            // The callee began this teardown itself, so it is not sent Disconnect; only the
            // connector and the caller are.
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
            // Reached from the Disconnected event, from a failed place call, or directly for an
            // Idle callee. The from-state excludes Disconnected, so the teardown and the count
            // below are meant to run once per leg.
            if (TryTransitionCalleeState(CalleeState.NotDisconnected, CalleeState.Disconnected))
            {
                Logger.Info()
                    .Message("Callee leg is disconnected")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(disconnectedByParent: false);

                // Called even if the caller is already tearing down; the caller's own state guard
                // decides whether anything is sent to it.
                CallerLeg_COMMAND_Disconnect();

                CallLegDisconnected();
            }
        }

        private void CallerLeg_COMMAND_OnCallAnswered(TCallAnswer callAnswer)
        {
            // Moving out of WaitingForCallOutcome makes any later disconnect of the caller use
            // Disconnect instead of CallRejected.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.EstablishingAnsweredCall))
            {
                callerLeg.CallAnswered(callAnswer);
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
            // The caller goes only to MediaEndpointReady here; it becomes Connected when it raises
            // CallConnectedAck.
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

            // Only after this acknowledgement is the callee told its media endpoint is ready, so
            // the callee side is enabled last.
            if (TryTransitionCallerState(CallerState.MediaEndpointReady, CallerState.Connected))
            {
                CalleeLeg_COMMAND_SetMediaReady();
            }
        }

        private void CallerLeg_COMMAND_Disconnect()
        {
            // A caller still WaitingForCallOutcome was never answered, so it is rejected and
            // marked Disconnected at once without waiting for a Disconnected event. A caller past
            // that point gets a plain Disconnect and finishes through its event.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.Disconnecting))
            {
                callerLeg.CallRejected();

                CallerLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
            {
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

            // If the caller hangs up before any answer, it is marked Disconnected directly, and
            // that step starts connector teardown and disconnects the callee. Otherwise teardown
            // starts here and only the callee is told, since the caller began it.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.Disconnecting))
            {
                CallerLeg_COMMAND_SetDisconnected();
            }
            else if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
            {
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
            // Mirrors the callee version: the first transition into Disconnected starts connector
            // teardown, disconnects the callee if it is still live, then counts this leg.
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
