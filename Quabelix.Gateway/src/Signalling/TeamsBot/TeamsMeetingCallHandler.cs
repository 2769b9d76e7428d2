/*
 * Adapts one Teams meeting call from the Graph communications SDK into connection, participant,
 * transcription and recording events, and lets callers disconnect, mute, unmute or change the
 * screen sharing role. The SDK calls CallRejected or CallAccepted once the outcome of joining is
 * known. Later call and participant updates arrive through SDK event handlers that SetCall
 * subscribes. A flag-based state machine decides which of these inputs still apply, and its
 * transitions run through the reactor. Roster changes go through filtering pipelines, built in the
 * constructor, before they are raised as events. Mute and screen sharing requests made before the
 * call is established are stored and replayed once it becomes established.
 */
namespace Quabelix.Gateway.Signalling.TeamsBot
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Threading.Tasks;
    using Quabelix.Calling;
    using Quabelix.Logging;
    using Quabelix.TeamsSDK.Graph.Call;
    using Quabelix.TeamsSDK.Graph.Call.Resources;
    using Quabelix.Threading.Tasks;
    using Quabelix.Util;
    using Participant = Quabelix.TeamsSDK.Graph.Call.Resources.Participant;
    using Microsoft.Graph.Communications.Core.Serialization;
    using Quabelix.CrashReport;
    using Microsoft.Graph.Communications.Resources;
    using Microsoft.Graph;
    using global::Microsoft.Graph.Communications.Calls;
    using global::Microsoft.Graph.Communications.Core;

    public sealed class TeamsMeetingCallHandler : global::Quabelix.TeamsSDK.Graph.Call.IGraphCallHandler, ITeamsMeetingCallHandler
    {
        /// <summary>
        /// Shared by every handler instance and used only to render call and participant resources
        /// as indented text in log entries.
        /// </summary>
        private static readonly CommsSerializer Serializer = new CommsSerializer(pretty: true);

        /// <summary>
        /// Starts in WaitingForCallOutcome, because nothing is known about the call until the SDK
        /// reports that it was accepted or rejected.
        /// </summary>
        private readonly SimpleFsm<State> fsm = new SimpleFsm<State>(State.WaitingForCallOutcome);
        /// <summary>
        /// Holds the last transcription state reported to subscribers, so
        /// ChangeTranscriptionStateIfNeeded raises an event only when the state reported by Teams
        /// differs from it.
        /// </summary>
        bool transcriptionStarted = false;

        private readonly RecordingServices recordingService;
        private readonly ParticipantCollectionUpdatedDelegate participantCollectionUpdatedPipeline;

        private readonly ParticipantUpdatedDelegate participantUpdatedPipeline;

        private readonly IMiniReactor reactor;
        private readonly IExceptionDumper exceptionDumper;


        /// <summary>
        /// Null means no mute or unmute has been requested yet, so OnCallEstablished leaves Teams'
        /// own mute state alone; true or false is replayed once the call connects.
        /// </summary>
        private bool? currentRequestedMuteState = null;
        /// <summary>
        /// Viewer is the default, and OnCallEstablished sends the role to Teams only if a caller
        /// asked for Sharer before the call connected.
        /// </summary>
        private Microsoft.Graph.ScreenSharingRole currentRequestedScreenSharingRole = Microsoft.Graph.ScreenSharingRole.Viewer;

        /// <summary>
        /// Each concrete state is a single bit, so an OR of states, or a complement, can be passed
        /// to the state machine as the set of states a transition may start from.
        /// </summary>
        [Flags]
        private enum State
        {
            WaitingForCallOutcome = 0b000000000001,
            Connecting = 0b000000000010,
            Connected = 0b000000000100,
            DisconnectingWhileWaitingForCallOutcome = 0b000000001000,
            Disconnecting = 0b000000010000,
            Disconnected = 0b000000100000,
            /// <summary>
            /// Covers WaitingForCallOutcome, Connecting and Connected, plus any unused high bits
            /// that the complement sets.
            /// </summary>
            NotDisconnecting = ~(DisconnectingWhileWaitingForCallOutcome | Disconnecting | Disconnected),
            /// <summary>
            /// Every state except Disconnected, so OnCallTerminated can finish teardown from any of
            /// the disconnecting states.
            /// </summary>
            NotDisconnected = ~Disconnected
        }

        private ICall call;
        private Func<ICall, Task> deleteCallAsync;
        /// <summary>
        /// Empty until SetCall fills in the call identifiers, so log entries written before the
        /// call is accepted carry none of them.
        /// </summary>
        private ConcurrentDictionary<object, object> LoggingContext { get; } = new ConcurrentDictionary<object, object>();

        public event EventHandler<EventArgs> Connected;
        public event EventHandler<GraphCallDisconnectingEventArgs> Disconnecting;
        public event EventHandler<EventArgs> Disconnected;

        public event EventHandler<GraphCallParticipantCollectionUpdatedEventArgs> ParticipantCollectionUpdated;
        public event EventHandler<GraphCallParticipantUpdatedEventArgs> ParticipantUpdated;
        public event EventHandler<GraphCallParticipantUpdatedEventArgs> SelfParticipantUpdated;

        public event EventHandler<RecordingStateUpdatedEventArgs> RecordingStateUpdated;
        public event EventHandler<TranscriptionStateUpdatedEventArgs> TranscriptionStateUpdated;

        public string CallId { get; private set; }
        public string SelfParticipantId { get; private set; }

        private CorrelationContext CorrelationContext { get; }

        private ILogger Logger { get; }

        public TeamsMeetingCallHandler(
            CorrelationContext correlationContext,
            IImmutableList<Guid> participantAppIdentityDenyList,
            IImmutableList<Guid> participantAppIdentityRecordingList,
            IImmutableList<Guid> participantAppIdentityDeduplicationList,
            IMiniReactor reactor,
            IExceptionDumper exceptionDumper,
            ILogger logger)
        {
            CorrelationContext = correlationContext;

            this.reactor = reactor;
            this.exceptionDumper = exceptionDumper;

            Logger = logger;

            // Each list becomes a set once here and is handed, with the correlation context and
            // logger, to its own roster stage; the recording stage is also kept in a field because
            // its RecordingStateUpdated event is subscribed later.
            var participantDenyFilter = new ParticipantDenyFilter(participantAppIdentityDenyList.ToImmutableHashSet(), correlationContext, Logger);
            var participantDeduplication = new ParticipantDeduplication(participantAppIdentityDeduplicationList.ToImmutableHashSet(), correlationContext, Logger);
            recordingService = new RecordingServices(participantAppIdentityRecordingList.ToImmutableHashSet(), correlationContext, Logger);

            // The delegate passed to the builder is the last step of the pipeline. It raises
            // ParticipantCollectionUpdated with whatever lists are left after the filtering
            // stages.
            var parCollUpPipelineBuilder = new TeamsRosterProcessorBuilder<ParticipantCollectionUpdatedDelegate>(
                (addedParticipants, removedParticipants) =>
                {
                    // pointless if nothing will surface to anyone, hence the check
                    if (addedParticipants.Count > 0 || removedParticipants.Count > 0)
                    {
                        ParticipantCollectionUpdated?.Invoke(this, new GraphCallParticipantCollectionUpdatedEventArgs(addedParticipants, removedParticipants));
                    }
                });
            // Each Add wraps the next delegate, so a stage can change the added and removed lists
            // or stop them before they reach later stages and the final event.
            participantCollectionUpdatedPipeline = parCollUpPipelineBuilder
                .Add(next => (addedParticipants, removedParticipants) =>
                    participantDenyFilter.ParticipantCollectionUpdated(addedParticipants, removedParticipants, next))
                .Add(next => (addedParticipants, removedParticipants) =>
                    participantDeduplication.ParticipantCollectionUpdated(addedParticipants, removedParticipants, next))
                .Add(next => (addedParticipants, removedParticipants) =>
                    recordingService.ParticipantCollectionUpdated(addedParticipants, removedParticipants, next))
                .Build();

            // Terminal step for single-participant updates; unlike the collection pipeline it
            // raises ParticipantUpdated for every participant that reaches it.
            var parUpPipelineBuilder = new TeamsRosterProcessorBuilder<ParticipantUpdatedDelegate>(
                updatedParticipant =>
                {
                    ParticipantUpdated?.Invoke(this, new GraphCallParticipantUpdatedEventArgs(updatedParticipant));
                });
            // The same three stage objects as the collection pipeline, so any state a filter keeps
            // about participants is shared between both pipelines.
            participantUpdatedPipeline = parUpPipelineBuilder
                .Add(next => updatedParticipant => participantDenyFilter.ParticipantUpdated(updatedParticipant, next))
                .Add(next => updatedParticipant => participantDeduplication.ParticipantUpdated(updatedParticipant, next))
                .Add(next => updatedParticipant => recordingService.ParticipantUpdated(updatedParticipant, next))
                .Build();
        }


        void global::Quabelix.TeamsSDK.Graph.Call.IGraphCallHandler.CallRejected()
        {
            reactor.Run(() =>
            {
                // A rejection ends the call from either pre-outcome state, including when
                // Disconnect was already requested. There is no call to delete, so the handler
                // goes straight to Disconnected.
                if (fsm.TryTransitionState(State.WaitingForCallOutcome | State.DisconnectingWhileWaitingForCallOutcome, State.Disconnected))
                {
                    Logger.Warn().Message("Call rejected").SetCorrelationContext(CorrelationContext).Write();
                    SetDisconnected();
                }
            });
        }

        /// <summary>
        /// Runs at most one of its two branches. In any state other than the two pre-outcome
        /// states, such as after a rejection, the accepted call is neither stored nor subscribed
        /// to.
        /// </summary>
        void global::Quabelix.TeamsSDK.Graph.Call.IGraphCallHandler.CallAccepted(
            ICall call, Func<ICall, Task> deleteCallAsync)
        {
            reactor.Run(() =>
            {
                // The normal path. The call is stored and its events are hooked up, and Connected
                // is raised later, when Teams reports the call as established.
                if (fsm.TryTransitionState(State.WaitingForCallOutcome, State.Connecting))
                {
                    SetCall(call, deleteCallAsync);
                }
                else if (fsm.TryTransitionState(State.DisconnectingWhileWaitingForCallOutcome, State.Disconnecting))
                {
                    // Disconnect was requested before the outcome was known, so the call must be
                    // stored before DisconnectCall can delete it.
                    SetCall(call, deleteCallAsync);
                    DisconnectCall();
                }
            });
        }

        /// <summary>
        /// Works from any state. Before the outcome it only records the request, which CallAccepted
        /// or CallRejected acts on. From Connecting or Connected it deletes the call. In the
        /// disconnecting or disconnected states it does nothing.
        /// </summary>
        public void Disconnect()
        {
            reactor.Run(() =>
            {
                // Must be tried before the NotDisconnecting transition below, because
                // NotDisconnecting also includes WaitingForCallOutcome and would otherwise delete
                // a call that has not been stored yet.
                if (fsm.TryTransitionState(State.WaitingForCallOutcome, State.DisconnectingWhileWaitingForCallOutcome))
                {
                    Logger.Info().Message("Disconnect requested while waiting for call answer")
                        .SetCorrelationContext(CorrelationContext).Write();
                }
                else if (fsm.TryTransitionState(State.NotDisconnecting, State.Disconnecting))
                {
                    Logger.Info().Message("Disconnect requested").Add(LoggingContext)
                        .SetCorrelationContext(CorrelationContext).Write();
                    DisconnectCall();
                }
            });
        }

        /// <summary>
        /// While connected, a role equal to the last requested one is ignored. Before connection
        /// the role is only stored for OnCallEstablished, and once disconnecting begins the request
        /// is dropped.
        /// </summary>
        public void ChangeScreenSharingRole(ScreenSharingRole role)
        {
            reactor.Run(() =>
            {
                if (fsm.CurrentStateIs(State.Connected))
                {
                    // Compares with the last requested role, not a role confirmed by Teams. The
                    // stored value is kept even if the Graph request later fails, so asking for
                    // the same role again while connected sends nothing.
                    if (this.currentRequestedScreenSharingRole == role)
                    {
                        return;
                    }

                    this.currentRequestedScreenSharingRole = role;
                    SignalUpdatedScreenSharingRoleToTeams();
                }
                else if (fsm.CurrentStateIs(State.NotDisconnecting))
                {
                    // States before Connected: only stored, because there is no established call
                    // to send it to yet.
                    this.currentRequestedScreenSharingRole = role;
                }
            });
        }

        /// <summary>
        /// Unlike the screen sharing role, a connected call is sent the request every time, even if
        /// the same state was already requested.
        /// </summary>
        public void Mute()
        {
            reactor.Run(() =>
            {
                if (fsm.CurrentStateIs(State.Connected))
                {
                    this.currentRequestedMuteState = true;
                    SignalUpdatedMuteStateToTeams();
                }
                else if (fsm.CurrentStateIs(State.NotDisconnecting))
                {
                    // Stored for the replay in OnCallEstablished. After disconnecting begins the
                    // request is ignored.
                    this.currentRequestedMuteState = true;
                }
            });
        }

        public void Unmute()
        {
            reactor.Run(() =>
            {
                if (fsm.CurrentStateIs(State.Connected))
                {
                    this.currentRequestedMuteState = false;
                    SignalUpdatedMuteStateToTeams();
                }
                else if (fsm.CurrentStateIs(State.NotDisconnecting))
                {
                    this.currentRequestedMuteState = false;
                }
            });
        }

        /// <summary>
        /// Called only from CallAccepted inside the reactor. It stores the call and delete function
        /// that DisconnectCall and the Signal methods rely on, and subscribes the handlers that
        /// OnCallTerminated removes again.
        /// </summary>
        private void SetCall(ICall call, Func<ICall, Task> deleteCallAsync)
        {
            this.call = call;
            this.deleteCallAsync = deleteCallAsync;

            // Subscribed only after the call field is set, because the update handlers read
            // this.call.
            this.call.OnUpdated += CallOnUpdated;

            recordingService.RecordingStateUpdated += RecordingService_RecordingStateUpdated;

            this.call.Participants.OnUpdated += ParticipantsOnUpdated;

            // Taken from the SDK call, so CallId and SelfParticipantId stay null until the call is
            // accepted. Self detection compares against SelfParticipantId.
            CallId = call.Id;
            SelfParticipantId = this.call.Resource.MyParticipantId;

            // Both the call id and the scenario id become correlation ids, so log entries from
            // this point can be matched on either one.
            CorrelationContext.AddCorrelationId(CallId);
            CorrelationContext.AddCorrelationId(this.call.ScenarioId);

            LoggingContext["CallId"] = CallId;
            LoggingContext["SelfParticipantId"] = SelfParticipantId;
            LoggingContext["MS-ScenarioId"] = this.call.ScenarioId;
            LoggingContext["CallChainId"] = this.call.Resource.CallChainId;

            Logger.Info().Message("Call accepted").Add(LoggingContext).SetCorrelationContext(CorrelationContext)
                .Write();
        }

        /// <summary>
        /// Starts the delete without waiting for it, and hands the task to the reactor. The state
        /// has already moved to Disconnecting, and Disconnected follows only when Teams reports the
        /// call as terminated.
        /// </summary>
        private void DisconnectCall()
        {
            Logger.Info().Message("Deleting call").Add(LoggingContext).SetCorrelationContext(CorrelationContext)
                .Write();

            reactor.HandleTaskContinuation(DoDeleteCall());
        }

        /// <summary>
        /// Uses the delete function supplied by CallAccepted. Nothing here catches its exceptions,
        /// so a failed delete is left to the reactor's continuation handling and "Call deleted" is
        /// not logged.
        /// </summary>
        private async Task DoDeleteCall()
        {
            await deleteCallAsync(call).ConfigureAwait(false);

            Logger.Info().Message("Call deleted").Add(LoggingContext).SetCorrelationContext(CorrelationContext).Write();
        }

        /// <summary>
        /// Matches by participant id against the id captured in SetCall. Before SetCall runs,
        /// SelfParticipantId is null.
        /// </summary>
        private bool ParticipantIsOurselves(Microsoft.Graph.Participant participantResource) => participantResource.Id == SelfParticipantId;

        /// <summary>
        /// Raised by the SDK for every change to the call resource. A state change is handled as
        /// establishment or termination, and other updates to an established call only recheck
        /// transcription.
        /// </summary>
        private void CallOnUpdated(ICall sender, ResourceEventArgs<Microsoft.Graph.Call> args)
        {
            Microsoft.Graph.Call oldCallResource = args.OldResource;
            Microsoft.Graph.Call callResource = args.NewResource;

            Logger.Debug(
                logOp => logOp.Message("Call updated").Add(LoggingContext)
                .Add("OldResource", Serializer.SerializeObject(oldCallResource))
                .Add("NewResource", Serializer.SerializeObject(callResource))
                .SetCorrelationContext(CorrelationContext));
            // state comparison
            if (oldCallResource.State != callResource.State)
            {
                // Only Established and Terminated are acted on. Other new states, such as
                // intermediate ones, are logged and otherwise ignored.
                switch (callResource.State)
                {
                    case Microsoft.Graph.CallState.Established:
                        OnCallEstablished();
                        break;

                    case Microsoft.Graph.CallState.Terminated:
                        OnCallTerminated(callResource.ResultInfo);
                        break;
                }
            }
            else
            {
                // The state did not change, so this is some other update to the resource. For an
                // established call, the transcription field may be what changed.
                switch (args.NewResource.State)
                {
                    case CallState.Established:
                        OnCallUpdated();
                        break;
                }
            }
        }

        /// <summary>
        /// Logs before the state check, so a duplicate Established update is still logged. Only the
        /// first update moves Connecting to Connected and raises Connected.
        /// </summary>
        private void OnCallEstablished()
        {
            Logger.Info().Message("Call established").Add(LoggingContext).SetCorrelationContext(CorrelationContext).Write();

            reactor.Run(() =>
            {
                if (fsm.TryTransitionState(State.Connecting, State.Connected))
                {
                    Connected?.Invoke(this, EventArgs.Empty);

                    // Replays pre-connection requests in this order: screen sharing role, then
                    // mute state, then an initial transcription check.
                    if (currentRequestedScreenSharingRole == ScreenSharingRole.Sharer)
                    {
                        SignalUpdatedScreenSharingRoleToTeams();
                    }

                    // HasValue guards SignalUpdatedMuteStateToTeams, which reads
                    // currentRequestedMuteState.Value.
                    if (currentRequestedMuteState.HasValue)
                    {
                        SignalUpdatedMuteStateToTeams();
                    }


                    // A meeting that is already transcribing when the bot joins is reported here
                    // as Transcribing, because transcriptionStarted starts out false.
                    ChangeTranscriptionStateIfNeeded();
                }
            });
        }

        /// <summary>
        /// Ignored outside Connected, for example while still Connecting, so no transcription event
        /// can come before Connected.
        /// </summary>
        private void OnCallUpdated()
        {
            reactor.Run(() =>
            {
                if (fsm.CurrentStateIs(State.Connected))
                {
                    ChangeTranscriptionStateIfNeeded();
                }
            });
        }

        /// <summary>
        /// Called from the SDK's event thread. Wait blocks that thread until the reactor has run
        /// the teardown, so the handlers are detached before this call returns.
        /// </summary>
        private void OnCallTerminated(ResultInfo resultInfo)
        {
            Logger.Info().Message("Call terminated").Add(LoggingContext).SetCorrelationContext(CorrelationContext).Write();

            reactor.RunAndAwaitAsync(() =>
            {
                // Succeeds only when the termination was not requested through Disconnect, so
                // Disconnecting, carrying Teams' ResultInfo, is raised only for terminations this
                // handler did not start.
                if (fsm.TryTransitionState(State.NotDisconnecting, State.Disconnecting))
                {
                    Disconnecting?.Invoke(this, new GraphCallDisconnectingEventArgs(resultInfo));
                }

                // Runs whether or not the line above succeeded. After a local Disconnect the state
                // is already Disconnecting, and this step completes the teardown.
                if (fsm.TryTransitionState(State.NotDisconnected, State.Disconnected))
                {
                    call.OnUpdated -= CallOnUpdated;
                    call.Participants.OnUpdated -= ParticipantsOnUpdated;

                    // Removes the per-participant handlers added in ParticipantsOnAdded from every
                    // participant still in the collection. Participants removed earlier were
                    // already unsubscribed in ParticipantsOnRemoved.
                    foreach (var participant in call.Participants)
                    {
                        participant.OnUpdated -= OnParticipantUpdated;
                    }

                    recordingService.RecordingStateUpdated -= RecordingService_RecordingStateUpdated;

                    SetDisconnected();
                }
            }).Wait();
        }

        private void SetDisconnected()
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both lists are converted before the pipeline runs, so each pipeline call sees one SDK
        /// roster change. Self entries and participants that fail conversion are already removed.
        /// </summary>
        private void ParticipantsOnUpdated(IParticipantCollection sender, CollectionEventArgs<IParticipant> e)
        {
            reactor.Run(() =>
            {
                var addedParticipants = ParticipantsOnAdded(e.AddedResources);
                var removedParticipants = ParticipantsOnRemoved(e.RemovedResources);

                participantCollectionUpdatedPipeline(addedParticipants, removedParticipants);
            });
        }

        /// <summary>
        /// Returns only other participants that converted successfully. Example: three added, one
        /// being ourselves and one failing conversion, gives a list of one. Ourselves is reported
        /// through SelfParticipantUpdated instead.
        /// </summary>
        private ImmutableList<Participant> ParticipantsOnAdded(IEnumerable<IParticipant> addedParticipants)
        {
            var sanitisedAdded = ImmutableList.CreateBuilder<Participant>();

            foreach (var participant in addedParticipants)
            {
                var participantResource = participant.Resource;
                var isOurselves = ParticipantIsOurselves(participantResource);
                Logger.Debug(
                    logOp => logOp.Message("Participant added").Add(LoggingContext)
                    .Add("Participant", Serializer.SerializeObject(participantResource))
                    .Add("IsOurselves", isOurselves)
                    .SetCorrelationContext(CorrelationContext));

                // Subscribed before the conversion check, so a participant whose first conversion
                // failed still sends later updates, which may convert successfully.
                participant.OnUpdated += OnParticipantUpdated;

                var convParticipant = FromMicrosoftGraphParticipant(participantResource);
                if (convParticipant == null)
                {
                    Logger.Warn(logOp => logOp.Message("Participant construction failed during add").Add(LoggingContext)
                        .Add("Participant", Serializer.SerializeObject(participantResource))
                        .Add("IsOurselves", isOurselves)
                        .SetCorrelationContext(CorrelationContext));
                }
                else
                {
                    // The bot's own participant never enters the roster pipelines; its add is
                    // raised as a self update.
                    if (isOurselves)
                    {
                        var eventArgs = new GraphCallParticipantUpdatedEventArgs(convParticipant);
                        SelfParticipantUpdated?.Invoke(this, eventArgs);
                    }
                    else
                    {
                        sanitisedAdded.Add(convParticipant);
                    }
                }
            }

            var result = sanitisedAdded.ToImmutable();

            return result;
        }

        /// <summary>
        /// Mirrors ParticipantsOnAdded: it unsubscribes each participant and returns the other
        /// participants that converted successfully, with no self event.
        /// </summary>
        private ImmutableList<Participant> ParticipantsOnRemoved(IEnumerable<IParticipant> removedParticipants)
        {
            var sanitisedRemoved = ImmutableList.CreateBuilder<Participant>();

            foreach (var participant in removedParticipants)
            {
                var participantResource = participant.Resource;
                var isOurselves = ParticipantIsOurselves(participantResource);
                Logger.Debug(
                    logOp => logOp.Message("Participant removed").Add(LoggingContext)
                    .Add("Participant", Serializer.SerializeObject(participantResource))
                    .Add("IsOurselves", isOurselves)
                    .SetCorrelationContext(CorrelationContext));

                // Done before conversion, so no more updates arrive for a removed participant even
                // when its conversion fails.
                participant.OnUpdated -= OnParticipantUpdated;

                var convParticipant = FromMicrosoftGraphParticipant(participantResource);
                if (convParticipant == null)
                {
                    Logger.Warn(logOp => logOp.Message("Participant construction failed during removal").Add(LoggingContext)
                        .Add("Participant", Serializer.SerializeObject(participantResource))
                        .SetCorrelationContext(CorrelationContext));
                }
                else if (isOurselves)
                {
                    // usually not seen, Teams did not send the event to this bot
                }
                else
                {
                    sanitisedRemoved.Add(convParticipant);
                }
            }

            var result = sanitisedRemoved.ToImmutable();

            return result;
        }

        /// <summary>
        /// Per-participant handler subscribed in ParticipantsOnAdded. Conversion failures are
        /// logged, self updates bypass the pipelines, and all other updates go through the
        /// filtering stages.
        /// </summary>
        private void OnParticipantUpdated(IParticipant sender, ResourceEventArgs<Microsoft.Graph.Participant> args) => reactor.Run(() =>
        {
            Microsoft.Graph.Participant oldParticipantResource = args.OldResource;
            // The current resource is read from the sender rather than from the event arguments;
            // the old resource from the arguments is used only for logging.
            Microsoft.Graph.Participant participantResource = sender.Resource;
            var isOurselves = ParticipantIsOurselves(participantResource);

            Logger.Debug(
                logOp => logOp.Message("Participant updated").Add(LoggingContext)
                .Add("OldParticipant", Serializer.SerializeObject(oldParticipantResource))
                .Add("NewParticipant", Serializer.SerializeObject(participantResource))
                .Add("IsOurselves", isOurselves)
                .SetCorrelationContext(CorrelationContext));
            var convParticipant = FromMicrosoftGraphParticipant(participantResource);
            if (convParticipant == null)
            {
                Logger.Warn(logOp => logOp.Message("Participant construction failed during update").Add(LoggingContext)
                    .Add("OldParticipant", Serializer.SerializeObject(oldParticipantResource))
                    .Add("NewParticipant", Serializer.SerializeObject(participantResource))
                    .Add("IsOurselves", isOurselves)
                    .SetCorrelationContext(CorrelationContext));
            }
            else if (isOurselves)
            {
                SelfParticipantUpdated?.Invoke(this, new GraphCallParticipantUpdatedEventArgs(convParticipant));
            }
            else
            {
                participantUpdatedPipeline(convParticipant);
            }
        });

        /// <summary>
        /// Sends the stored role without waiting for the result; a failure is only logged.
        /// </summary>
        private void SignalUpdatedScreenSharingRoleToTeams()
        {
            // Copied to a local so that the log entry and the later Graph request use the role
            // that was current at this moment, even if another request changes the field before
            // the async call runs.
            var role = this.currentRequestedScreenSharingRole;

            Logger.Info()
                .Message("Changing screen sharing role").Add(LoggingContext).Add("ScreenSharingRole", role)
                .SetCorrelationContext(CorrelationContext).Write();

            reactor.HandleTaskContinuation(DoChangeScreenSharingRoleAsync());

            async Task DoChangeScreenSharingRoleAsync()
            {
                try
                {
                    await call.ChangeScreenSharingRoleAsync(role).ConfigureAwait(false);
                }
                catch (ServiceException e)
                {
                    Logger.Error().Message("Failed to change screen sharing role").Exception(e).Add(LoggingContext).Add("ScreenSharingRole", role)
                        .SetCorrelationContext(CorrelationContext).Write();
                }
            }
        }

        /// <summary>
        /// Precondition: currentRequestedMuteState has a value. Every caller either sets it just
        /// before or checks HasValue.
        /// </summary>
        private void SignalUpdatedMuteStateToTeams()
        {
            Func<Task> taskFunc;
            string muteAction;
            // The Graph call is chosen now, from the state requested at this moment, and the verb
            // is kept for the error message if the request fails.
            if (currentRequestedMuteState.Value)
            {
                muteAction = "mute";
                taskFunc = () => call.MuteAsync();
            }
            else
            {
                muteAction = "unmute";
                taskFunc = () => call.UnmuteAsync();
            }

            reactor.HandleTaskContinuation(DoMuteUnmuteAsync());

            async Task DoMuteUnmuteAsync()
            {
                try
                {
                    await taskFunc().ConfigureAwait(false);
                }
                catch (ServiceException e)
                {
                    Logger.Error().Message("Failed to {0} participant", muteAction).Exception(e).Add(LoggingContext)
                        .SetCorrelationContext(CorrelationContext).Write();
                }
            }
        }

        /// <summary>
        /// Edge-triggered. Example: updates report Active, Active, then no transcription. The first
        /// raises Transcribing, the second nothing, and the third NotTranscribing.
        /// </summary>
        private void ChangeTranscriptionStateIfNeeded()
        {
            // A missing transcription object counts as not active.
            bool isTranscribingActive = call.Resource.Transcription?.State == CallTranscriptionState.Active;

            Logger.Debug().Message("May change transcription state").Add("isTranscribingActive", isTranscribingActive).Add("transcriptionStarted", transcriptionStarted).Write();

            // The two checks cannot both pass in one call, because each depends on
            // transcriptionStarted having the opposite value to isTranscribingActive.
            if (isTranscribingActive && !transcriptionStarted)
            {
                transcriptionStarted = true;
                TranscriptionStateUpdated?.Invoke(this, TranscriptionStateUpdatedEventArgs.Transcribing);
            }
            if (!isTranscribingActive && transcriptionStarted)
            {
                transcriptionStarted = false;
                TranscriptionStateUpdated?.Invoke(this, TranscriptionStateUpdatedEventArgs.NotTranscribing);
            }
        }

        /// <summary>
        /// Turns a ParticipantException into a null result after reporting it to the exception
        /// dumper. Every caller checks for null, logs a warning and skips the participant; other
        /// exception types pass through to the caller.
        /// </summary>
        private Participant FromMicrosoftGraphParticipant(Microsoft.Graph.Participant participantResource)
        {
            try
            {
                return Participant.FromMicrosoftGraphParticipant(participantResource);
            }
            catch (ParticipantException e)
            {
                exceptionDumper.DumpException("Converting from graph participant to quabelix participant failed.", e);
                return null;
            }
        }

        /// <summary>
        /// Forwards the recording stage's event with this handler as the sender. Subscribed in
        /// SetCall and removed in OnCallTerminated.
        /// </summary>
        private void RecordingService_RecordingStateUpdated(object sender, RecordingStateUpdatedEventArgs e)
        {
            RecordingStateUpdated?.Invoke(this, e);
        }
    }
}
