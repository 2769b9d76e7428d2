/*
 * Bridges a caller leg and a callee leg into one call. It places the call on the callee leg,
 * checks the answer against offer-answer constraints, builds a media call from both endpoint
 * configs and has each leg configure its endpoint. Media readiness is then signalled to the caller
 * first and to the callee after the caller acks. Public commands, leg callbacks and the
 * PlaceCallAsync continuation all route their bodies through SerializeAction onto one reactor,
 * sharing two per-leg state machines, two counters and the disconnect fields. Each COMMAND method
 * acts on its leg only when its state transition succeeds, so repeated or late commands fall
 * through, and a disconnect from either side spreads to the other leg.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Calling.Exceptions;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;
using Quabelix.Util;
using TaskExtensions = Quabelix.Threading.Tasks.TaskExtensions;

namespace Quabelix.Calling.Internal
{
    /// <summary>
    /// Implements both leg-facing callback interfaces explicitly, so each leg can be handed this
    /// object as its connection: the callee in PlaceCallAsync, the caller in CallAnswered.
    /// PlaceCall, Disconnect and the two events are the public members.
    /// </summary>
    internal sealed class CallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> : ThreadSafeDisposable,
        ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>,
        ICallerLegCallConnection<TDisconnectInfo>, ICalleeLegCallConnection<TDisconnectInfo>
    {
        /// <summary>
        /// Raised from SetDisconnecting when the first disconnect comes from a leg or an internal
        /// failure, never when it comes from Disconnect; carries that first reason.
        /// </summary>
        public event EventHandler<DisconnectEventArgs<TDisconnectInfo>>? DisconnectInitiated;
        /// <summary>
        /// Raised when the second leg reaches Disconnected, carrying the first disconnect reason
        /// rather than the reason either leg reported.
        /// </summary>
        public event EventHandler<DisconnectEventArgs<TDisconnectInfo>>? CallLegsDisconnected;

        /// <summary>
        /// Target for both counters below: media connects, and the final event fires, when a
        /// counter reaches this value.
        /// </summary>
        private const int CallLegsTotal = 2;
        private readonly ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> callerLeg;
        private readonly ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> calleeLeg;
        private readonly ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints;
        private readonly IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory;
        private readonly IMiniReactor reactor;
        /// <summary>
        /// Assigned only after the answer passes VerifyAnswer and the factory succeeds; stays null
        /// otherwise, which is why SetDisconnecting and Dispose use null-conditional calls.
        /// </summary>
        private IMediaCall<TMediaEndpoint>? mediaCall;
        /// <summary>
        /// Incremented only after a leg's successful transition into MediaEndpointConfigured, so a
        /// repeated notification from a leg already past ConfiguringMediaEndpoint does not add
        /// again.
        /// </summary>
        private int numCallLegsConfiguredMedia;
        /// <summary>
        /// Each increment follows that leg's transition into Disconnected, which NotDisconnected as
        /// a from-state excludes once reached.
        /// </summary>
        private int numCallLegsDisconnected;
        /// <summary>
        /// Latch set by the first SetDisconnecting call; later calls return early, so
        /// firstDisconnectReason keeps the earliest reason.
        /// </summary>
        private bool disconnecting;
        private DisconnectReason<TDisconnectInfo> firstDisconnectReason;

        /// <summary>
        /// The caller begins waiting for an answer or rejection; CallerLeg_COMMAND_Disconnect
        /// treats this state specially by sending CallRejected.
        /// </summary>
        private readonly SimpleFsm<CallerState> callerFsm = new SimpleFsm<CallerState>(CallerState.WaitingForCallOutcome);
        /// <summary>
        /// The callee stays Idle until PlaceCall moves it to PlacingCall; an Idle callee is
        /// finished at once on disconnect.
        /// </summary>
        private readonly SimpleFsm<CalleeState> calleeFsm = new SimpleFsm<CalleeState>(CalleeState.Idle);

        /// <summary>
        /// Each state is a single bit so composite values can name a set of states for the
        /// from-state argument of a transition.
        /// </summary>
        [Flags]
        private enum CallerState
        {
            None = 0,
            WaitingForCallOutcome = 1 << 0,
            EstablishingAnsweredCall = 1 << 1,
            ConfiguringMediaEndpoint = 1 << 2,
            MediaEndpointConfigured = 1 << 3,
            /// <summary>
            /// Caller-only step: both endpoints are configured, media is connected and the caller
            /// has been told it can receive. The callee waits in MediaEndpointConfigured until the
            /// caller sends CallConnectedAck.
            /// </summary>
            MediaEndpointReady = 1 << 4,
            Connected = 1 << 5,
            Disconnecting = 1 << 6,
            Disconnected = 1 << 7,

            /// <summary>
            /// All bits except Disconnecting and Disconnected, so as a from-state it covers every
            /// state still live.
            /// </summary>
            NotDisconnecting = ~(Disconnecting | Disconnected),
            /// <summary>
            /// All bits except Disconnected, so it also covers Disconnecting and lets a leg in
            /// mid-disconnect be marked Disconnected.
            /// </summary>
            NotDisconnected = ~Disconnected
        }

        /// <summary>
        /// Callee counterpart of CallerState, with Idle and PlacingCall before an answer and no
        /// MediaEndpointReady step.
        /// </summary>
        [Flags]
        private enum CalleeState
        {

            None = 0,
            Idle = 1 << 0,
            PlacingCall = 1 << 1,
            EstablishingAnsweredCall = 1 << 2,
            ConfiguringMediaEndpoint = 1 << 3,
            MediaEndpointConfigured = 1 << 4,
            Connected = 1 << 5,
            Disconnecting = 1 << 6,
            Disconnected = 1 << 7,

            /// <summary>
            /// Same two masks as the caller's: any live state, and any state short of Disconnected.
            /// </summary>
            NotDisconnecting = ~(Disconnecting | Disconnected),
            NotDisconnected = ~Disconnected
        }

        private CorrelationContext CorrelationContext { get; }
        private ILogger Logger { get; }

        public CallConnector(
            ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> callerLeg,
            ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> calleeLeg,
            ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
            IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
            CorrelationContext correlationContext,
            ILogger logger,
            IMiniReactorFactory reactorFactory)
        {
            this.callerLeg = callerLeg;
            this.calleeLeg = calleeLeg;
            this.offerAnswerConstraints = offerAnswerConstraints;
            this.mediaCallFactory = mediaCallFactory;
            CorrelationContext = correlationContext;
            Logger = logger;

            // One reactor per connector; SerializeAction hands every serialized body of this
            // instance to it.
            reactor = reactorFactory.Create();
        }

        /// <summary>
        /// Starts only the callee side; the caller leg's state is untouched until an answer
        /// arrives.
        /// </summary>
        public void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message($"{nameof(PlaceCall)}")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                CalleeLeg_COMMAND_PlaceCall(callerMediaEndpointConfig, callOffer);
            });

        /// <summary>
        /// Owner-requested disconnect: passes true to SetDisconnecting so DisconnectInitiated is
        /// not raised for a disconnect the owner asked for.
        /// </summary>
        public void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason)
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message($"{nameof(Disconnect)}")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(true, disconnectReason);
                // A caller still in WaitingForCallOutcome gets CallRejected and an Idle callee is
                // marked Disconnected at once, which can raise CallLegsDisconnected inside this
                // action. Other legs get Disconnect and finish later through
                // NotifyFullyDisconnected.
                CallerLeg_COMMAND_Disconnect();
                CalleeLeg_COMMAND_Disconnect();
            });

        /// <summary>
        /// Ignored unless the callee was in ConfiguringMediaEndpoint, so stray or repeated
        /// notifications do not touch the counter.
        /// </summary>
        void ICalleeLegCallConnection<TDisconnectInfo>.NotifyMediaEndpointConfigured()
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message("{0}.{1}", nameof(ICalleeLegCallConnection<TDisconnectInfo>), nameof(ICalleeLegCallConnection<TDisconnectInfo>.NotifyMediaEndpointConfigured))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                if (TryTransitionCalleeState(CalleeState.ConfiguringMediaEndpoint, CalleeState.MediaEndpointConfigured))
                {
                    CallLegReadyToConnectMedia();
                }
            });

        /// <summary>
        /// The returned task completes when this body has run on the reactor, not when the legs are
        /// fully down.
        /// </summary>
        Task ICalleeLegCallConnection<TDisconnectInfo>.DisconnectAsync(DisconnectReason<TDisconnectInfo> disconnectReason)
        {
            // RunContinuationsAsynchronously keeps code awaiting this task from running inline
            // inside SetResult on the reactor's thread.
            TaskCompletionSource<object?> tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

            SerializeAction(() =>
            {
                try
                {
                    Logger
                        .Trace()
                        .Message("{0}.{1}", nameof(ICalleeLegCallConnection<TDisconnectInfo>), nameof(ICalleeLegCallConnection<TDisconnectInfo>.DisconnectAsync))
                        .Add("CalleeLegDisconnectReason", disconnectReason.Message)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    // Only the first disconnect from a live callee proceeds; a callee already
                    // Disconnecting or Disconnected just gets its task completed.
                    if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
                    {
                        // Passing false raises DisconnectInitiated if this is the first reason.
                        // The callee started this disconnect, so only the caller is told to
                        // disconnect.
                        SetDisconnecting(false, disconnectReason);
                        CallerLeg_COMMAND_Disconnect();
                    }
                }
                finally
                {
                    // In finally so the returned task completes even if logging or the caller
                    // command throws.
                    tcs.SetResult(null);
                }
            });

            return tcs.Task;
        }

        void ICalleeLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected()
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message("{0}.{1}", nameof(ICalleeLegCallConnection<TDisconnectInfo>), nameof(ICalleeLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                // Succeeds only if the callee had not yet begun disconnecting. A placeholder
                // reason is recorded, taking effect only if no earlier reason exists, and the
                // caller is torn down.
                if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
                {
                    Logger
                        .Warn()
                        .Message("Callee invoked '{0}' before disconnect was initiated", nameof(ICalleeLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected))
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>("Unknown disconnect reason", default!);
                    SetDisconnecting(false, disconnectReason);
                    CallerLeg_COMMAND_Disconnect();
                }

                // Passes the stored first reason, not one from the callee; this marks the callee
                // Disconnected and counts it toward CallLegsDisconnected.
                CalleeLeg_COMMAND_SetDisconnected(firstDisconnectReason);
            });

        /// <summary>
        /// Caller mirror of the callee notification; whichever leg reports second triggers
        /// mediaCall.Connect.
        /// </summary>
        void ICallerLegCallConnection<TDisconnectInfo>.NotifyMediaEndpointConfigured()
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message("{0}.{1}", nameof(ICallerLegCallConnection<TDisconnectInfo>), nameof(ICallerLegCallConnection<TDisconnectInfo>.NotifyMediaEndpointConfigured))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                if (TryTransitionCallerState(CallerState.ConfiguringMediaEndpoint, CallerState.MediaEndpointConfigured))
                {
                    CallLegReadyToConnectMedia();
                }
            });

        void ICallerLegCallConnection<TDisconnectInfo>.CallConnectedAck()
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message("{0}.{1}", nameof(ICallerLegCallConnection<TDisconnectInfo>), nameof(ICallerLegCallConnection<TDisconnectInfo>.CallConnectedAck))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                // Only after this ack is the callee moved to Connected and told its endpoint can
                // receive, so the callee is released after the caller.
                if (TryTransitionCallerState(CallerState.MediaEndpointReady, CallerState.Connected))
                {
                    CalleeLeg_COMMAND_SetMediaReady();
                }
            });

        /// <summary>
        /// Same contract as the callee's DisconnectAsync: the task completes after the body runs,
        /// even if it throws.
        /// </summary>
        Task ICallerLegCallConnection<TDisconnectInfo>.DisconnectAsync(DisconnectReason<TDisconnectInfo> disconnectReason)
        {
            TaskCompletionSource<object?> tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

            SerializeAction(() =>
            {
                try
                {
                    Logger
                        .Trace()
                        .Message("{0}.{1}", nameof(ICallerLegCallConnection<TDisconnectInfo>), nameof(ICallerLegCallConnection<TDisconnectInfo>.DisconnectAsync))
                        .Add("CallerLegDisconnectReason", disconnectReason.Message)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    // The initiating caller is not sent Disconnect; only the callee is told to
                    // disconnect.
                    if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
                    {
                        SetDisconnecting(false, disconnectReason);
                        CalleeLeg_COMMAND_Disconnect();
                    }
                }
                finally
                {
                    tcs.SetResult(null);
                }
            });

            return tcs.Task;
        }

        void ICallerLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected()
            => SerializeAction(() =>
            {
                Logger
                    .Trace()
                    .Message("{0}.{1}", nameof(ICallerLegCallConnection<TDisconnectInfo>), nameof(ICallerLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected))
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                // Same as the callee's NotifyFullyDisconnected with roles swapped: a caller that
                // had not begun disconnecting gets a placeholder reason, and the callee is torn
                // down.
                if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
                {
                    Logger
                        .Warn()
                        .Message("Caller invoked '{0}' before disconnect was initiated", nameof(ICallerLegCallConnection<TDisconnectInfo>.NotifyFullyDisconnected))
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>("Unknown disconnect reason", default!);
                    SetDisconnecting(false, disconnectReason);
                    CalleeLeg_COMMAND_Disconnect();
                }

                CallerLeg_COMMAND_SetDisconnected(firstDisconnectReason);
            });

        protected override void Dispose(bool disposing)
        {
            // Disposes the media call if one was created; no leg commands are sent here.
            if (disposing)
            {
                Logger
                    .Debug()
                    .Message("Disposing")
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                mediaCall?.Dispose();
            }
        }

        /// <summary>
        /// Public commands, leg callbacks and the PlaceCallAsync continuation all pass their bodies
        /// here, so state fields are changed inside reactor actions rather than on callers'
        /// threads.
        /// </summary>
        private void SerializeAction(Action action)
            => reactor.Run(action);

        /// <summary>
        /// A false result means the leg is not in fromState, or not in any state of a composite
        /// mask; every caller treats false as "do nothing".
        /// </summary>
        private bool TryTransitionCallerState(CallerState fromState, CallerState toState) => 
            callerFsm.TryTransitionState(fromState, toState);

        private bool TryTransitionCalleeState(CalleeState fromState, CalleeState toState) => 
            calleeFsm.TryTransitionState(fromState, toState);

        /// <summary>
        /// Reached only from CallLegDisconnected when the second leg's count arrives.
        /// </summary>
        private void BothCallLegsDisconnected()
        {
            Logger
                .Info()
                .Message("Both call legs have disconnected")
                .Add("DisconnectReason", firstDisconnectReason.Message)
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            CallLegsDisconnected?.Invoke(this, new DisconnectEventArgs<TDisconnectInfo>(firstDisconnectReason));
        }

        /// <summary>
        /// Callers set the reason here before sending leg commands, because those commands read
        /// firstDisconnectReason.
        /// </summary>
        private void SetDisconnecting(
            bool disconnectedByParent, DisconnectReason<TDisconnectInfo> disconnectReason)
        {
            if (disconnecting)
            {
                return;
            }

            Logger
                .Info()
                .Message("Initiating call connector disconnect")
                .Add("DisconnectReason", disconnectReason.Message)
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            disconnecting = true;
            // CallRejected and Disconnect on both legs read this field, so it must be set before
            // they run.
            firstDisconnectReason = disconnectReason;

            // Stops media immediately, even before the legs finish disconnecting.
            mediaCall?.Disconnect();

            // disconnectedByParent is true only from Disconnect; leg-initiated and internal
            // failures notify the owner.
            if (!disconnectedByParent)
            {
                DisconnectInitiated?.Invoke(this, new DisconnectEventArgs<TDisconnectInfo>(firstDisconnectReason));
            }
        }

        /// <summary>
        /// Example: the callee reports first, the counter is 1 and the method returns; the caller
        /// reports next, the counter is 2, media connects and only the caller is told it is ready.
        /// </summary>
        private void CallLegReadyToConnectMedia()
        {
            numCallLegsConfiguredMedia++;
            if (numCallLegsConfiguredMedia != CallLegsTotal)
            {
                return;
            }

            // Both legs reach ConfiguringMediaEndpoint only after mediaCall was assigned, so it is
            // set by the time both report.
            Debug.Assert(mediaCall != null, "mediaCall != null");
            mediaCall.Connect();

            CallerLeg_COMMAND_SetMediaReady();
        }

        private void CallLegDisconnected()
        {
            // Each leg reaches this only after its own transition into Disconnected, so the count
            // reaches 2 when both legs have finished.
            numCallLegsDisconnected++;
            if (numCallLegsDisconnected != CallLegsTotal)
            {
                return;
            }

            BothCallLegsDisconnected();
        }

        private void CalleeLeg_COMMAND_PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
        {
            // Ignored unless the callee is Idle, so a second PlaceCall, or one after Disconnect,
            // does nothing.
            if (!TryTransitionCalleeState(CalleeState.Idle, CalleeState.PlacingCall))
            {
                return;
            }

            // Passes the connector so the callee leg can call back through
            // ICalleeLegCallConnection while the call is pending.
            Task<(TMediaEndpointConfig? CalleeMediaEndpointConfig, TCallAnswer CallAnswer)> placeCallTask =
                calleeLeg.PlaceCallAsync(this, callOffer);

            // ExecuteSynchronously with TaskScheduler.Default lets the continuation run on
            // whichever thread completes the task; its only work is to pass the handling to the
            // reactor.
            TaskExtensions.Forget(placeCallTask.ContinueWith(task => PlaceCallTaskContinuation(callerMediaEndpointConfig, callOffer, task),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default));
        }

        /// <summary>
        /// Unwraps the PlaceCallAsync outcome inside the reactor and turns each failure into a
        /// callee-side disconnect.
        /// </summary>
        private void PlaceCallTaskContinuation(
            TMediaEndpointConfig callerMediaEndpointConfig,
            TCallOffer callOffer,
            Task<(TMediaEndpointConfig? CalleeMediaEndpointConfig, TCallAnswer CallAnswer)> placeCallTask)
        {
            SerializeAction(() =>
            {
                TMediaEndpointConfig? calleeMediaEndpointConfig;
                TCallAnswer callAnswer;
                // GetAwaiter().GetResult throws the task's exception unwrapped, and
                // TaskCanceledException for a canceled task, so the typed catches below match.
                try
                {
                    (calleeMediaEndpointConfig, callAnswer) = placeCallTask.GetAwaiter().GetResult();
                }
                catch (PlaceCallException ex)
                {
                    Logger
                        .Warn()
                        .Message("Failed to place call")
                        .Exception(ex)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>(
                            string.Format(CultureInfo.InvariantCulture, "Failed to place call: {0}", ex.Message), default!);

                    // Trace: the callee goes Disconnected and SetDisconnecting records this
                    // reason. The waiting caller then gets CallRejected and is marked
                    // Disconnected, making the count 1. The callee's own count makes 2, and
                    // CallLegsDisconnected fires, all within this action.
                    CalleeLeg_COMMAND_SetDisconnected(disconnectReason);
                    return;
                }
                catch (OperationCanceledException ex) when (placeCallTask.IsCanceled)
                {
                    // The filter limits this branch to a task that ended Canceled; a task that
                    // faulted with an OperationCanceledException falls to the general catch.
                    Logger
                        .Warn()
                        .Message("Call placement operation was canceled")
                        .Exception(ex)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>(
                        "Failed to place call: the operation was canceled", default!);

                    CalleeLeg_COMMAND_SetDisconnected(disconnectReason);
                    return;
                }
                catch (Exception ex)
                {
                    Logger
                        .Error()
                        .Message("Got unexpected exception while placing call")
                        .Exception(ex)
                        .Add("CallerLeg", callerLeg)
                        .Add("CalleeLeg", calleeLeg)
                        .SetCorrelationContext(CorrelationContext)
                        .Write();

                    DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>(
                        "Failed to place call: an unexpected exception occurred", default!);

                    CalleeLeg_COMMAND_SetDisconnected(disconnectReason);
                    // Both legs are already torn down when the exception is rethrown out of the
                    // reactor action.
                    throw;
                }

                // The callee config is null-forgiven and passed on to the media call factory as
                // non-null.
                CalleeLeg_COMMAND_OnPlaceCallSucceeded(callerMediaEndpointConfig, calleeMediaEndpointConfig!, callOffer, callAnswer);
            });
        }

        private void CalleeLeg_COMMAND_OnPlaceCallSucceeded(
            TMediaEndpointConfig callerMediaEndpointConfig, TMediaEndpointConfig calleeMediaEndpointConfig, TCallOffer callOffer, TCallAnswer callAnswer)
        {
            Logger
                .Trace()
                .Message($"{nameof(CalleeLeg_COMMAND_OnPlaceCallSucceeded)}")
                .Add("CallerLeg", callerLeg)
                .Add("CalleeLeg", calleeLeg)
                .SetCorrelationContext(CorrelationContext)
                .Write();

            // Fails if a disconnect moved the callee on while the call was being placed; the late
            // answer is then dropped without informing the caller.
            if (!TryTransitionCalleeState(CalleeState.PlacingCall, CalleeState.EstablishingAnsweredCall))
            {
                return;
            }

            // On a rejected answer the caller is still in WaitingForCallOutcome, so disconnecting
            // it sends CallRejected and marks it Disconnected at once.
            if (!offerAnswerConstraints.VerifyAnswer(callOffer, callAnswer))
            {
                Logger
                    .Error()
                    .Message("Answer is invalid with respect to offer-answer constraints")
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>("Offer-answer failed", default!);
                SetDisconnecting(false, disconnectReason);
                CallerLeg_COMMAND_Disconnect();
                CalleeLeg_COMMAND_Disconnect();

                return;
            }

            // Now that we're sure we should proceed with the call, notify the caller leg about the call answer.
            CallerLeg_COMMAND_OnCallAnswered(callAnswer);

            try
            {
                // Runs after the caller moved to EstablishingAnsweredCall, so if creation throws,
                // the caller is sent Disconnect rather than CallRejected and mediaCall stays null.
                mediaCall = mediaCallFactory.CreateMediaCall(callerMediaEndpointConfig, calleeMediaEndpointConfig, callAnswer);
            }
            catch (Exception ex)
            {
                Logger
                    .Error()
                    .Message("Failed to create media call")
                    .Exception(ex)
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                DisconnectReason<TDisconnectInfo> disconnectReason = new DisconnectReason<TDisconnectInfo>("Failed to create media call", default!);
                SetDisconnecting(false, disconnectReason);
                CallerLeg_COMMAND_Disconnect();
                CalleeLeg_COMMAND_Disconnect();
                throw;
            }

            // Moves both legs to ConfiguringMediaEndpoint; media connects after both report back
            // through NotifyMediaEndpointConfigured.
            CallerLeg_COMMAND_ConfigureMediaEndpoint();
            CalleeLeg_COMMAND_ConfigureMediaEndpoint();
        }

        private void CalleeLeg_COMMAND_ConfigureMediaEndpoint()
        {
            if (TryTransitionCalleeState(CalleeState.EstablishingAnsweredCall, CalleeState.ConfiguringMediaEndpoint))
            {
                Debug.Assert(mediaCall != null, "mediaCall != null");
                calleeLeg.ConfigureMediaEndpoint(mediaCall.CalleeMediaEndpoint);
            }
        }

        private void CalleeLeg_COMMAND_SetMediaReady()
        {
            // Reached only from CallConnectedAck, so the callee becomes ready after the caller.
            if (TryTransitionCalleeState(CalleeState.MediaEndpointConfigured, CalleeState.Connected))
            {
                calleeLeg.MediaEndpointReadyToReceive();
            }
        }

        private void CalleeLeg_COMMAND_Disconnect()
        {
            // An Idle callee was never sent a call, so it is disconnected and marked Disconnected
            // at once; a callee mid-call is asked to disconnect and finishes later via
            // NotifyFullyDisconnected.
            if (TryTransitionCalleeState(CalleeState.Idle, CalleeState.Disconnecting))
            {
                calleeLeg.Disconnect(firstDisconnectReason);
                CalleeLeg_COMMAND_SetDisconnected(firstDisconnectReason);
            }
            else if (TryTransitionCalleeState(CalleeState.NotDisconnecting, CalleeState.Disconnecting))
            {
                calleeLeg.Disconnect(firstDisconnectReason);
            }
        }

        private void CalleeLeg_COMMAND_SetDisconnected(DisconnectReason<TDisconnectInfo> disconnectReason)
        {
            // Accepts any state short of Disconnected. It sets the disconnect latch if not already
            // set, pulls the caller down too and counts this leg.
            if (TryTransitionCalleeState(CalleeState.NotDisconnected, CalleeState.Disconnected))
            {
                Logger
                    .Info()
                    .Message("Callee leg is disconnected")
                    .Add("CalleeLegDisconnectReason", disconnectReason.Message)
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(false, disconnectReason);
                CallerLeg_COMMAND_Disconnect();
                CallLegDisconnected();
            }
        }

        private void CallerLeg_COMMAND_OnCallAnswered(TCallAnswer callAnswer)
        {
            // Passes this so the caller leg receives its ICallerLegCallConnection along with the
            // answer.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.EstablishingAnsweredCall))
            {
                callerLeg.CallAnswered(this, callAnswer);
            }
        }

        private void CallerLeg_COMMAND_ConfigureMediaEndpoint()
        {
            if (TryTransitionCallerState(CallerState.EstablishingAnsweredCall, CallerState.ConfiguringMediaEndpoint))
            {
                Debug.Assert(mediaCall != null, "mediaCall != null");
                callerLeg.ConfigureMediaEndpoint(mediaCall.CallerMediaEndpoint);
            }
        }

        private void CallerLeg_COMMAND_SetMediaReady()
        {
            // Only the caller advances to MediaEndpointReady here; the callee waits for
            // CallConnectedAck.
            if (TryTransitionCallerState(CallerState.MediaEndpointConfigured, CallerState.MediaEndpointReady))
            {
                callerLeg.MediaEndpointReadyToReceive();
            }
        }

        private void CallerLeg_COMMAND_Disconnect()
        {
            // A caller still waiting for the outcome is rejected and finished at once; otherwise
            // it is sent Disconnect and later reports NotifyFullyDisconnected.
            if (TryTransitionCallerState(CallerState.WaitingForCallOutcome, CallerState.Disconnecting))
            {
                callerLeg.CallRejected(firstDisconnectReason);
                CallerLeg_COMMAND_SetDisconnected(firstDisconnectReason);
            }
            else if (TryTransitionCallerState(CallerState.NotDisconnecting, CallerState.Disconnecting))
            {
                callerLeg.Disconnect(firstDisconnectReason);
            }
        }

        private void CallerLeg_COMMAND_SetDisconnected(DisconnectReason<TDisconnectInfo> disconnectReason)
        {
            // Counterpart of the callee's SetDisconnected. The two calls into each other stop
            // because a leg already Disconnected matches neither branch of its Disconnect command.
            if (TryTransitionCallerState(CallerState.NotDisconnected, CallerState.Disconnected))
            {
                Logger
                    .Info()
                    .Message("Caller leg is disconnected")
                    .Add("CallerLegDisconnectReason", disconnectReason.Message)
                    .Add("CallerLeg", callerLeg)
                    .Add("CalleeLeg", calleeLeg)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();

                SetDisconnecting(false, disconnectReason);
                CalleeLeg_COMMAND_Disconnect();
                CallLegDisconnected();
            }
        }
    }
}
