/*
 * Bridges one call's MCU caller leg and Teams meeting callee leg by turning events from each leg
 * into calls on the other. MCU presentation start and stop become presenter-role requests on the
 * Teams side. Teams roster, recording, lobby and transcription changes go to the MCU leg. MCU
 * participant tags are merged into a participant-id map pushed to the Teams leg. TrySetDying runs
 * its unsubscribe step only once, whether triggered by Disconnect or by the call's
 * DisconnectInitiated. It unsubscribes all forwarding handlers. CallLegsDisconnected stays
 * subscribed until it fires and raises Disconnected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.Mcu;
using Quabelix.Gateway.Signalling.TeamsBot;
using Quabelix.Logging;
using Quabelix.McuApi;
using Quabelix.McuApi.Protocol;
using Quabelix.Util;
using RosterParticipant = Quabelix.McuApi.Protocol.RosterParticipant;

namespace Quabelix.Gateway.Signalling
{
    public class QuabelixToTeamsMeetingGatewayCall : ThreadSafeDisposable, IGatewayCall<IMcuCallLeg, ITeamsMeetingCallLeg>
    {
        private readonly ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call;
        private readonly IMcuCallLeg mcuCallLeg;
        private readonly ITeamsMeetingCallLeg teamsMeetingCallLeg;

        /// <summary>
        /// Teams roster changes are applied to this roster's participants, written back with
        /// SetParticipants, and the result is sent to the MCU leg.
        /// </summary>
        private readonly Roster mcuRoster = new Roster();
        /// <summary>
        /// A key is created only when Teams adds a participant. A null value means no MCU tag has
        /// been received for that participant yet.
        /// </summary>
        private readonly ConcurrentDictionary<string, uint?> participantToTagMap = new ConcurrentDictionary<string, uint?>();

        public event EventHandler<EventArgs> Disconnected;

        public CorrelationContext CorrelationContext { get; }

        private ILogger Logger { get; }

        /// <summary>
        /// 0 while alive, 1 once dying; it is only ever changed by the CompareExchange in
        /// TrySetDying.
        /// </summary>
        private int dying;

        private bool IsDying => Volatile.Read(ref dying) != 0;

        public QuabelixToTeamsMeetingGatewayCall(
            ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call,
            CorrelationContext correlationContext,
            ILogger logger)
        {
            this.call = call;

            // Direct casts throw InvalidCastException if the call's legs are not these leg types.
            mcuCallLeg = (IMcuCallLeg)call.CallerLeg;
            teamsMeetingCallLeg = (ITeamsMeetingCallLeg)call.CalleeLeg;
            CorrelationContext = correlationContext;
            Logger = logger;

            mcuCallLeg.PresentationStart += McuCallLeg_PresentationStart;
            mcuCallLeg.PresentationStop += McuCallLeg_PresentationStop;
            mcuCallLeg.RosterUpdated += McuCallLeg_RosterUpdated;

            teamsMeetingCallLeg.RosterUpdated += 
                TeamsMeetingCallLeg_RosterUpdated;

            teamsMeetingCallLeg.RecordingStateUpdated += TeamsMeetingCallLeg_RecordingStateUpdated;
            teamsMeetingCallLeg.LobbyStateUpdated += TeamsMeetingCallLeg_LobbyStatusUpdated;
            teamsMeetingCallLeg.TranscriptionStateUpdated += TeamsMeetingCallLeg_TranscriptionStateUpdated;
            
            call.DisconnectInitiated += Call_DisconnectInitiated;
            call.CallLegsDisconnected += Call_CallLegsDisconnected;
        }

        public void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason)
        {
            Logger.Info()
                .Message("Disconnecting call")
                .SetCorrelationContext(CorrelationContext)
                .Write();
            
            // Only the first of Disconnect and DisconnectInitiated wins. A later Disconnect just
            // logs and does not disconnect the call again.
            if (TrySetDying())
            {
                call.Disconnect(disconnectReason);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the call is disposed here; event subscriptions are removed by TrySetDying, not
            // by disposal.
            if (disposing)
            {
                call.Dispose();
            }
        }

        private bool TrySetDying()
        {
            // Atomic 0 to 1, so concurrent callers cannot both unsubscribe or both disconnect.
            if (Interlocked.CompareExchange(ref dying, 1, 0) == 0)
            {
                mcuCallLeg.PresentationStart -= McuCallLeg_PresentationStart;
                mcuCallLeg.PresentationStop -= McuCallLeg_PresentationStop;
                mcuCallLeg.RosterUpdated -= McuCallLeg_RosterUpdated;

                teamsMeetingCallLeg.RosterUpdated -=
                    TeamsMeetingCallLeg_RosterUpdated;

                teamsMeetingCallLeg.RecordingStateUpdated -= TeamsMeetingCallLeg_RecordingStateUpdated;
                teamsMeetingCallLeg.LobbyStateUpdated -= TeamsMeetingCallLeg_LobbyStatusUpdated;
                teamsMeetingCallLeg.TranscriptionStateUpdated -= TeamsMeetingCallLeg_TranscriptionStateUpdated;

                // CallLegsDisconnected is deliberately kept so Disconnected is still raised after
                // dying.
                call.DisconnectInitiated -= Call_DisconnectInitiated;

                return true;
            }

            return false;
        }

        private void McuCallLeg_PresentationStart(object sender, EventArgs e)
        {
            teamsMeetingCallLeg.RequestPresenterRole();
        }

        private void McuCallLeg_PresentationStop(object sender, EventArgs e)
        {
            teamsMeetingCallLeg.CancelPresenterRole();
        }

        private void McuCallLeg_RosterUpdated(object sender, RosterUpdatedEventArgs e)
        {
            Logger.Debug(logOp => logOp
                .Message("MCU roster updated")
                .Add("ParticipantTags", string.Join(", ", e.ParticipantTags))
                .SetCorrelationContext(CorrelationContext));
        
            foreach (var participantToTag in e.ParticipantTags)
            {
                var participantId = participantToTag.Key;
                var tag = participantToTag.Value;
           
                Logger.Debug()
                    .Message("Adding mapping of participantId to Tag")
                    .Add("ParticipantId", participantId)
                    .Add("Tag", tag)
                    .SetCorrelationContext(CorrelationContext)
                    .Write();
                
                // TryUpdate with comparand null sets a tag only for ids Teams added and not yet
                // tagged. For example, map {a:null, b:5} and tags {a:7, b:9, c:1} give {a:7, b:5}.
                participantToTagMap.TryUpdate(participantId, tag, null);
            }
        
            // The whole map of tagged entries is sent each time, not just this event's changes.
            var participantsIdToTagMap = participantToTagMap
                .Where(x => x.Value != null)
                .ToImmutableDictionary(x => x.Key, x => x.Value.Value);
       
            Logger.Debug()
                .Message("Updating Teams Meeting participant ID -> tag map")
                .Add("Map", participantsIdToTagMap)
                .SetCorrelationContext(CorrelationContext)
                .Write();
       
            teamsMeetingCallLeg.UpdateParticipantIdToTagMap(participantsIdToTagMap);             
        }

        private void TeamsMeetingCallLeg_RosterUpdated(object sender, RosterUpdateEventArgs e)
        {
            var mcuParticipants = mcuRoster.GetParticipants();
            
            foreach (var participant in e.AddedParticipants)
            {
                // Any participant not sending video is reported to the MCU as an audio call.
                var callType = participant.IsSendingVideo 
                    ? CallType.Video 
                    : CallType.Audio;
                
                mcuParticipants.AddOrUpdateParticipant(
                    new RosterParticipant(participant.Id, participant.Identity,
                        participant.DisplayName, callType, participant.IsSharingPresentation, participant.IsInLobby));

                // Seeds the entry with null so a tag from a later MCU roster update can be stored;
                // an existing entry is left unchanged.
                participantToTagMap.TryAdd(participant.Id, null);
            }

            foreach (var participant in e.UpdatedParticipants)
            {
                var callType = participant.IsSendingVideo 
                    ? CallType.Video 
                    : CallType.Audio;

                mcuParticipants.UpdateParticipant(
                    new RosterParticipant(participant.Id, participant.Identity,
                        participant.DisplayName, callType, participant.IsSharingPresentation, participant.IsInLobby));
            }

            foreach (var participantId in e.RemovedParticipants)
            {
                mcuParticipants.RemoveParticipant(participantId);

                // Dropping the entry stops a later MCU tag from being recorded for a participant
                // who has left.
                participantToTagMap.TryRemove(participantId, out _);
            }

            // One update is sent per Teams roster event, after all additions, updates and removals
            // are applied.
            var rosterUpdate = mcuRoster.SetParticipants(mcuParticipants);
            mcuCallLeg.SendRosterUpdate(rosterUpdate);
        }

        private void TeamsMeetingCallLeg_RecordingStateUpdated(object sender, RecordingStateUpdatedEventArgs e)
        {
            mcuCallLeg.SendRecordingStateUpdate(e.IsRecorded);
        }

        private void TeamsMeetingCallLeg_LobbyStatusUpdated(object sender, InLobbyStateUpdatedEventArgs e)
        {
            mcuCallLeg.SendLobbyStateUpdate(e.IsInLobby);
        }

        private void TeamsMeetingCallLeg_TranscriptionStateUpdated(object sender, TranscriptionStateUpdatedEventArgs e)
        {
            mcuCallLeg.SendTranscriptionStateUpdate(e.IsTranscribing);
        }

        private void Call_DisconnectInitiated(object sender, EventArgs e)
        {
            // A disconnect already under way stops event forwarding without calling Disconnect on
            // the call again.
            TrySetDying();
        }

        private void Call_CallLegsDisconnected(object sender, EventArgs e)
        {
            Logger.Debug("All call legs disconnected");
       
            // Unsubscribing first means this call raises Disconnected at most once.
            call.CallLegsDisconnected -= Call_CallLegsDisconnected;

            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }
}
