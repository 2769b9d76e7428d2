/*
 * Drives one gateway leg into a Teams call through Microsoft Graph, keeping the leg's own
 * lifecycle in a flag-based state machine. The states run from waiting for the call to be placed,
 * through media endpoint setup, to connected, then disconnecting and disconnected. PlaceCallAsync
 * must come first: it stores the caller's connection, builds the media session and call handler,
 * lets the subclass place the Graph call, and starts an optional keep-alive loop.
 * ConfigureMediaEndpoint and MediaEndpointReadyToReceive then advance the state in that order, and
 * any of the disconnect entry points tear down the connection and media. Lifecycle changes are
 * submitted to a per-leg reactor, while subclasses report Graph events through the protected
 * helpers.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Quabelix.Calling;
using Quabelix.Events;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;
using Quabelix.Util;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public abstract class TeamsCallLeg : ThreadSafeDisposable, IInternalTeamsMeetingCallLeg
    {
        /// <summary>
        /// Each state is a single bit, so the combined masks below can name groups of states.
        /// </summary>
        [Flags]
        private enum LocalCallState
        {
            None = 0,
            WaitingForPlaceCall = 1,
            DisconnectingWhileWaitingForPlaceCall = 1 << 1,
            WaitingForMediaEndpoint = 1 << 2,
            WaitingForMediaEndpointReady = 1 << 3,
            Connected = 1 << 4,
            Disconnecting = 1 << 5,
            Disconnected = 1 << 6,

            /// <summary>
            /// Sets every bit except the three disconnect-path states: with the values above, ~(2 |
            /// 32 | 64) keeps WaitingForPlaceCall (1), WaitingForMediaEndpoint (4),
            /// WaitingForMediaEndpointReady (8) and Connected (16), and it is the source state in
            /// every transition into Disconnecting.
            /// </summary>
            NotDisconnecting = ~(DisconnectingWhileWaitingForPlaceCall | Disconnecting | Disconnected),
            /// <summary>
            /// Sets every bit except Disconnected (64), so it also covers Disconnecting and gates
            /// the final move to Disconnected.
            /// </summary>
            NotDisconnected = ~Disconnected
        }

        private readonly CallInfo callInfo;
        private readonly OnlineMeeting onlineMeeting;
        private readonly IImmutableList<Guid> participantAppIdentityDenyList;
        private readonly IImmutableList<Guid> participantAppIdentityRecordingList;
        private readonly IImmutableList<Guid> participantAppIdentityDeduplicationList;
        private readonly ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory;
        private readonly ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Created once per leg in the constructor; PlaceCallAsync, the media-endpoint steps and
        /// every disconnect path submit their work through it.
        /// </summary>
        private readonly IMiniReactor reactor;

        /// <summary>
        /// Set by PlaceCallAsync and null before then, which is why a disconnect arriving in
        /// WaitingForPlaceCall only records the reason.
        /// </summary>
        private ICalleeLegCallConnection<DisconnectInfo> callConnection;
        private ITeamsMeetingCallHandler callHandler;
        /// <summary>
        /// Kept as an int so it can be read and written with Volatile; 1 means Graph reported the
        /// call as connected.
        /// </summary>
        private int connected;
        /// <summary>
        /// Written by each path that moves the leg into a disconnecting state, holding the reason
        /// that won that transition.
        /// </summary>
        private DisconnectReason<DisconnectInfo> firstDisconnectReason;

        /// <summary>
        /// Starts in WaitingForPlaceCall; the endpoint and disconnect methods act only when their
        /// TryTransitionState call succeeds.
        /// </summary>
        private readonly SimpleFsm<LocalCallState> fsm = new SimpleFsm<LocalCallState>(LocalCallState.WaitingForPlaceCall);

        public event EventHandler<EventArgs> Inactive;

        public event EventHandler<RosterUpdateEventArgs> RosterUpdated;

        public event EventHandler<RecordingStateUpdatedEventArgs> RecordingStateUpdated;

        public event EventHandler<InLobbyStateUpdatedEventArgs> LobbyStateUpdated;

        public event EventHandler<TranscriptionStateUpdatedEventArgs> TranscriptionStateUpdated;

        /// <summary>
        /// Teams keeps a call alive as long as it has some activity. If it has no signaling, ACE or WebSocket activity for 60 min, the call will be automatically disconnected.
        /// Keep the connection alive actively with keep alive API for calls. 
        /// This task is optional, hence nullable. 
        /// The task will be started at the time of placing a Graph call.
        /// </summary>
        public Task KeepAliveTask { get; private set; }

        // Keep-alive interval. Defaults to 10min.
        // The interval should be smaller than 60min which is the time it takes for graph to kill an inactive call  
        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromMinutes(10);

        protected CorrelationContext CorrelationContext { get; }

        protected string TenantId { get; }

        protected ITeamsMeetingMediaSession MediaSession { get; private set; }

        protected ILogger Logger { get; }

        protected bool IsGraphCallConnected
        {
            get => Volatile.Read(ref connected) != 0;
            private set => Volatile.Write(ref connected, value ? 1 : 0);
        }

        protected TeamsCallLeg(CallInfo callInfo, OnlineMeeting onlineMeeting, string tenantId,
            IImmutableList<Guid> participantAppIdentityDenyList, IImmutableList<Guid> participantAppIdentityRecordingList, IImmutableList<Guid> participantAppIdentityDeduplicationList,
            ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory, ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory, IMiniReactorFactory reactorFactory,
            ILogger logger)
        {
            this.callInfo = callInfo;
            this.onlineMeeting = onlineMeeting;
            this.participantAppIdentityDenyList = participantAppIdentityDenyList;
            this.participantAppIdentityRecordingList = participantAppIdentityRecordingList;
            this.participantAppIdentityDeduplicationList = participantAppIdentityDeduplicationList;
            TenantId = tenantId;
            this.teamsMeetingCallHandlerFactory = teamsMeetingCallHandlerFactory;
            this.teamsMeetingMediaSessionFactory = teamsMeetingMediaSessionFactory;
            Logger = logger;
            CorrelationContext = callInfo.CorrelationContext;
            cancellationTokenSource = new CancellationTokenSource();
            reactor = reactorFactory.Create();
        }

        public async Task<(MediaProtocol Config, MediaAnswer Answer)> PlaceCallAsync(ICalleeLegCallConnection<DisconnectInfo> callConnection, MediaOffer mediaOffer)
        {
            // The offer is checked before anything is queued, so a null offer throws to the caller
            // directly rather than from inside the reactor work.
            if (mediaOffer == null)
            {
                throw new ArgumentNullException(nameof(mediaOffer));
            }
            return await reactor.RunAndAwaitAsync(async () =>
            {
                // Stored first so that every later step, including disconnects queued behind this
                // one, has a connection to notify.
                this.callConnection = callConnection;

                // Moves into WaitingForMediaEndpoint before the Graph call is placed, which is the
                // state ConfigureMediaEndpoint expects.
                fsm.TryTransitionState(LocalCallState.WaitingForPlaceCall, LocalCallState.WaitingForMediaEndpoint);

                // GetMaxVideoRecvSockets is used twice with one meaning: here it sizes the media
                // session's receive sockets, and below it caps the answer.
                InitializeCallDependencies(mediaOffer, CorrelationContext.MsScenarioId,
                    numRecvSockets: GetMaxVideoRecvSockets());

                // The subclass places the actual Graph call; the returned ICall is kept only for
                // the keep-alive loop.
                var leg = await DoCallAsync(callHandler, MediaSession.MediaSessionDescription, CorrelationContext.MsScenarioId, TenantId, onlineMeeting, callInfo).ConfigureAwait(false);
                // The Teams side is an app media endpoint; the answer takes what the offer allows, receiving no more video than this leg has sockets for.
                var mediaProtocol = MediaProtocol.PmxApp;
                // For example, an offer of 9 receive streams on a leg with 4 sockets answers 4,
                // while send streams, presentation streams and studio sound are echoed from the
                // offer.
                var mediaAnswer = new MediaAnswer(mediaOffer.MaxVideoSendStreams, Math.Min(GetMaxVideoRecvSockets(), mediaOffer.MaxVideoRecvStreams), mediaOffer.MaxPresentationSendStreams, mediaOffer.EnableStudioSound);

                try
                {
                    // A zero interval disables keep-alive and leaves KeepAliveTask null; otherwise
                    // the loop runs on the thread pool, outside the reactor, until the leg's token
                    // is cancelled.
                    if (KeepAliveInterval != TimeSpan.Zero)
                    {
                        KeepAliveTask = Task.Run(async () => await KeepAliveCallRequestAsync(leg, cancellationTokenSource.Token).ConfigureAwait(false));
                    }
                    return (mediaProtocol, mediaAnswer);
                }
                catch
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Acts only in WaitingForMediaEndpoint, so a repeated call is ignored; the endpoint must
        /// be an IAppMediaEndpoint or the cast throws inside the reactor work.
        /// </summary>
        public void ConfigureMediaEndpoint(IMediaEndpoint mediaEndpoint) => reactor.Run(() =>
        {
            if (fsm.TryTransitionState(LocalCallState.WaitingForMediaEndpoint, LocalCallState.WaitingForMediaEndpointReady))
            {
                MediaSession.SetAppMediaEndpoint((IAppMediaEndpoint)mediaEndpoint);
                callConnection.NotifyMediaEndpointConfigured();
            }
        });

        /// <summary>
        /// The last setup step, allowed only after ConfigureMediaEndpoint; it marks the leg
        /// Connected and lets the media session start receiving.
        /// </summary>
        public void MediaEndpointReadyToReceive() => reactor.Run(() =>
        {
            if (fsm.TryTransitionState(LocalCallState.WaitingForMediaEndpointReady, LocalCallState.Connected))
            {
                MediaSession.AppMediaEndpointReadyToReceive();
            }
        });

        /// <summary>
        /// Before PlaceCallAsync there is no connection, handler or session yet, so only the reason
        /// is kept; afterwards the caller-side connection is disconnected first, then the Graph
        /// call handler, then the media session.
        /// </summary>
        public void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason) => reactor.Run(async () =>
        {
            Logger.Info().Message("Disconnected by parent").Add("DisconnectReason", disconnectReason.Message).SetCorrelationContext(CorrelationContext).Write();
            if (fsm.TryTransitionState(LocalCallState.WaitingForPlaceCall, LocalCallState.DisconnectingWhileWaitingForPlaceCall))
            {
                firstDisconnectReason = disconnectReason;
            }
            else if (fsm.TryTransitionState(LocalCallState.NotDisconnecting, LocalCallState.Disconnecting))
            {
                firstDisconnectReason = disconnectReason;
                await callConnection.DisconnectAsync(disconnectReason).ConfigureAwait(false);
                callHandler.Disconnect();
                MediaSession.Disconnect();
            }
        });

        /// <summary>
        /// Explicit interface implementation reached when the caller side ends the leg; its logic
        /// matches Disconnect and differs only in the log message.
        /// </summary>
        void ICalleeLeg<IMediaEndpoint, MediaProtocol, MediaOffer, MediaAnswer, DisconnectInfo>.Disconnect(DisconnectReason<DisconnectInfo> disconnectReason) => reactor.Run(async () =>
        {
            Logger.Info().Message("Disconnected by caller-side").Add("DisconnectReason", disconnectReason.Message).SetCorrelationContext(CorrelationContext).Write();
            if (fsm.TryTransitionState(LocalCallState.WaitingForPlaceCall, LocalCallState.DisconnectingWhileWaitingForPlaceCall))
            {
                firstDisconnectReason = disconnectReason;
            }
            else if (fsm.TryTransitionState(LocalCallState.NotDisconnecting, LocalCallState.Disconnecting))
            {
                firstDisconnectReason = disconnectReason;
                await callConnection.DisconnectAsync(disconnectReason).ConfigureAwait(false);
                callHandler.Disconnect();
                MediaSession.Disconnect();
            }
        });


        /// <summary>
        /// Goes straight to the call handler without the reactor, so it needs PlaceCallAsync to
        /// have created the handler; before that callHandler is null.
        /// </summary>
        public void RequestPresenterRole() => callHandler.ChangeScreenSharingRole(ScreenSharingRole.Sharer);


        /// <summary>
        /// Same precondition as RequestPresenterRole; switching to Viewer gives up the sharer role.
        /// </summary>
        public void CancelPresenterRole() => callHandler.ChangeScreenSharingRole(ScreenSharingRole.Viewer);


        /// <summary>
        /// The token is cancelled before the dependencies are released so the keep-alive loop stops
        /// calling Graph, and the source is disposed last; the keep-alive loop's own cancel on a
        /// 404 copes with a source already disposed here.
        /// </summary>
        protected override void Dispose(bool disposing) 
        {
            if (disposing)
            {
                Logger.Debug().Message("Disposing").SetCorrelationContext(CorrelationContext).Write();
                cancellationTokenSource.Cancel();
                ReleaseCallDependencies();

                cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// The event args take updated participants before removed ones, so their order differs
        /// from this method's parameters.
        /// </summary>
        protected void UpdateRoster(IImmutableList<RosterParticipant> addedParticipants, IImmutableList<string> removeParticipants, IImmutableList<RosterParticipant> updatedParticipants)
        {
            RosterUpdated?.Invoke(this, new RosterUpdateEventArgs(addedParticipants, updatedParticipants, removeParticipants));
        }

        /// <summary>
        /// Only sets the flag, without going through the reactor or the state machine.
        /// </summary>
        protected void GraphCallConnected()
        {
            IsGraphCallConnected = true;
        }

        /// <summary>
        /// Builds the reason from Graph's result: message "Call ended" with result message
        /// "Removed" gives "Call ended: Removed", and an empty result message leaves just "Call
        /// ended"; the Graph code and subcode travel in DisconnectInfo, and unlike a
        /// parent-initiated disconnect the call handler is not told to disconnect.
        /// </summary>
        protected void GraphCallDisconnecting(string message, ResultInfo resultInfo) => reactor.Run(async () =>
        {
            if (fsm.TryTransitionState(LocalCallState.NotDisconnecting, LocalCallState.Disconnecting))
            {
                var teamsDisconnectReason = resultInfo.Message;
                var reason = !string.IsNullOrEmpty(teamsDisconnectReason)
                    ? string.Format(CultureInfo.InvariantCulture, "{0}: {1}", message, teamsDisconnectReason)
                    : message;

                var disconnectReason = new DisconnectReason<DisconnectInfo>(reason, new DisconnectInfo(resultInfo.Code, resultInfo.Subcode));
                firstDisconnectReason = disconnectReason;
                await callConnection.DisconnectAsync(disconnectReason).ConfigureAwait(false);

                MediaSession.Disconnect();
            }
        });

        /// <summary>
        /// If no earlier path started disconnecting, this one does so with a generic reason and no
        /// DisconnectInfo; the second transition runs whether or not the first succeeded, so
        /// NotifyFullyDisconnected and Inactive fire when leaving any state other than
        /// Disconnected.
        /// </summary>
        protected void GraphCallDisconnected() => reactor.Run(async () =>
        {
            if (fsm.TryTransitionState(LocalCallState.NotDisconnecting, LocalCallState.Disconnecting))
            {
                var disconnectReason = new DisconnectReason<DisconnectInfo>("Call disconnected by Teams", null);
                firstDisconnectReason = disconnectReason;
                await callConnection.DisconnectAsync(disconnectReason).ConfigureAwait(false);

                MediaSession.Disconnect();
            }

            if (fsm.TryTransitionState(LocalCallState.NotDisconnected, LocalCallState.Disconnected))
            {
                callConnection.NotifyFullyDisconnected();
                Inactive?.Invoke(this, EventArgs.Empty);
            }
        });

        protected void UpdateRecordingState(RecordingStateUpdatedEventArgs e)
        {
            RecordingStateUpdated?.Invoke(this, e);
        }


        protected void UpdateLobbyState(InLobbyStateUpdatedEventArgs isInLobby)
        {
            LobbyStateUpdated?.Invoke(this, isInLobby);
        }


        protected void UpdateTranscriptionState(TranscriptionStateUpdatedEventArgs e)
        {
            TranscriptionStateUpdated?.Invoke(this, e);
        }

        public abstract void UpdateParticipantIdToTagMap(IImmutableDictionary<string, uint> participantIdToTagMap);

        /// <summary>
        /// Called once, right after the handler is created and before DoCallAsync, so a subclass
        /// can set up the handler before the call is placed.
        /// </summary>
        protected abstract void ConfigureCallHandler(ITeamsMeetingCallHandler callHandler);

        /// <summary>
        /// Receives MediaSession.MediaSessionDescription and CorrelationContext.MsScenarioId as the
        /// correlation id, and returns the Graph call that the keep-alive loop pings.
        /// </summary>
        protected abstract Task<ICall> DoCallAsync(ITeamsMeetingCallHandler callHandler, IMediaSession mediaSession, Guid correlationId, string tenantId, OnlineMeeting onlineMeeting, CallInfo callInfo);

        /// <summary>
        /// Called twice in PlaceCallAsync: once to size the media session's receive sockets and
        /// once to cap the receive streams in the answer.
        /// </summary>
        protected abstract int GetMaxVideoRecvSockets();

        /// <summary>
        /// The initializer of the dependenncies is here as the media offer is available only CallLeg.PlaceCallAsync method is invoked.
        /// </summary>
        private void InitializeCallDependencies(MediaOffer mediaOffer, Guid correlationId, int numRecvSockets)
        {
            // The session is sized from numRecvSockets plus the offer's send and presentation
            // limits and its 1080p flag; the handler gets the three app identity lists.
            MediaSession = teamsMeetingMediaSessionFactory.Create(correlationId, numRecvSockets, mediaOffer.MaxVideoSendStreams, mediaOffer.MaxPresentationSendStreams, mediaOffer.Allow1080p);
            callHandler = teamsMeetingCallHandlerFactory.Create(CorrelationContext, participantAppIdentityDenyList, participantAppIdentityRecordingList, participantAppIdentityDeduplicationList);
            ConfigureCallHandler(callHandler);
        }


        /// <summary>
        /// Both null checks allow disposing a leg whose PlaceCallAsync never ran; the handler is
        /// handed back to its factory rather than disposed.
        /// </summary>
        private void ReleaseCallDependencies()
        {
            if (callHandler != null)
            {
                teamsMeetingCallHandlerFactory.Release(callHandler);
            }

            MediaSession?.Dispose();
        }


        /// <summary>
        /// Waits one interval before each keep-alive, so with the default ten minutes requests go
        /// out at 10, 20, 30 minutes and so on after the call is placed.
        /// </summary>
        private async Task KeepAliveCallRequestAsync(ICall call, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(KeepAliveInterval, cancellationToken).ConfigureAwait(false);
                    await call.KeepAliveAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation from the delay or from KeepAliveAsync lands here; the loop
                    // condition then sees the cancelled token and exits.
                    Logger.Info().Message("KeepAlive task was properly cancelled.").SetCorrelationContext(CorrelationContext).Write();
                }
                catch (ServiceException e) when (e.StatusCode == HttpStatusCode.NotFound)
                {
                    // case: on 404, 'unhang' from KeepAlive call (and leave it to die)
                    Logger.Warn().Message($"KeepAlive task is alive for non existing call {call.ScenarioId}.").Exception(e).SetCorrelationContext(CorrelationContext).Write();
                    // Cancels the same source that Dispose cancels, so the loop exits on its next
                    // check and no further keep-alives are sent for a call Graph no longer knows.
                    CancelOrIgnore(cancellationTokenSource);
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop tries again after the next
                    // interval.
                    Logger.Warn(ex);
                }
            }
        }

        /// <summary>
        /// Dispose may already have disposed the source, in which case Cancel throws
        /// ObjectDisposedException and the failure is only logged.
        /// </summary>
        private void CancelOrIgnore(CancellationTokenSource tokenSource)
        {
            try
            {
                tokenSource.Cancel();
            }
            catch (ObjectDisposedException e)
            {
                Logger.Warn().Message("Cancellation token wa already disposed.").Exception(e).SetCorrelationContext(CorrelationContext).Write();
            }
        }

    }
}
