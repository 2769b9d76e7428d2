/*
 * Tracks the meeting roster from call-handler events and turns it into roster updates for a
 * caller-supplied callback, while keeping the media session's tag-to-MSI map and screen-share
 * (VBSS) subscription in step. ConfigureCallHandler attaches the three event handlers, and Dispose
 * detaches them when a handler was configured. Collection changes go through AddParticipants and
 * RemoveParticipants and produce one RosterUpdateEventArgs. A single participant update stores the
 * participant, refreshes the tag map, re-checks sharing and sends one updated entry. The
 * participants dictionary, the tag map set by SetIdToMap and the single sharer id are shared by
 * these paths, and self updates drive the lobby flag and auto-unmute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    /// <summary>
    /// This class is responsible for managing the participants in the meeting.
    /// </summary>
    public sealed class ParticipantsManager : IParticipantsManager
    {
        private readonly ITeamsMeetingMediaSession mediaSession;
        private readonly ILogger logger;
        private readonly Action<object, RosterUpdateEventArgs> rosterUpdate;
        private readonly Func<string, Task<string>> identityInterceptor;
        private readonly Guid appId;
        private readonly CorrelationContext correlationContext;
        /// <summary>
        /// Keyed by participant Id and holds lobby participants too; UpdateMediaSessionTagToMsiMap
        /// filters those out.
        /// </summary>
        private readonly ConcurrentDictionary<string, Participant> participants = new ConcurrentDictionary<string, Participant>();
        /// <summary>
        /// Replaced as a whole by SetIdToMap; participants with no entry here get no tag in the
        /// media session map.
        /// </summary>
        private IImmutableDictionary<string, uint> participantIdToTagMap = ImmutableDictionary<string, uint>.Empty;
        /// <summary>
        /// Cache keyed by primary identity Id, so the interceptor lookup runs once per identity
        /// unless the cached value is blank.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> idToEmailMap = new ConcurrentDictionary<string, string>();
        private ITeamsMeetingCallHandler callHandler;
        /// <summary>
        /// Holds only one id, so a later SubscribeToVbss overwrites it; null means no subscribed
        /// sharer.
        /// </summary>
        private string sharerParticipantId;
        /// <summary>
        /// Stored as an int (1 = in lobby) so Volatile.Read and Volatile.Write can be used for
        /// cross-thread visibility.
        /// </summary>
        private int selfParticipantIsInLobby;

        /// <summary>
        /// mediaSession and logger are required. rosterUpdate and identityInterceptor may be null,
        /// since both are invoked with null-conditional calls.
        /// </summary>
        public ParticipantsManager(ITeamsMeetingMediaSession mediaSession, Action<object, RosterUpdateEventArgs> rosterUpdate, ILogger logger,
            Guid appId, CorrelationContext correlationContext, Func<string, Task<string>> identityInterceptor = null)
        {
            this.mediaSession = mediaSession ?? throw new ArgumentNullException(nameof(mediaSession));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.rosterUpdate = rosterUpdate;
            this.appId = appId;
            this.correlationContext = correlationContext;
            this.identityInterceptor = identityInterceptor;
        }

        public event EventHandler<InLobbyStateUpdatedEventArgs> SelfParticipantInLobbyStateUpdated;

        public bool SelfParticipantIsInLobby
        {
            get => Volatile.Read(ref selfParticipantIsInLobby) != 0;
            set => Volatile.Write(ref selfParticipantIsInLobby, value ? 1 : 0);
        }

        /// <summary>
        /// The map is swapped in first, so the recomputation right after uses the new tags with the
        /// participants already stored.
        /// </summary>
        public void SetIdToMap(IImmutableDictionary<string, uint> participantIdToTagMap)
        {
            this.participantIdToTagMap = participantIdToTagMap;

            UpdateMediaSessionTagToMsiMap();
        }

        /// <summary>
        /// OnSelfParticipantUpdated calls back into this handler to unmute, so it must be set
        /// before any self update arrives.
        /// </summary>
        public void ConfigureCallHandler(ITeamsMeetingCallHandler callHandler)
        {
            this.callHandler = callHandler;

            this.callHandler.ParticipantCollectionUpdated += OnParticipantCollectionUpdated;
            this.callHandler.ParticipantUpdated += OnParticipantUpdated;
            this.callHandler.SelfParticipantUpdated += OnSelfParticipantUpdated;
        }

        public void Dispose()
        {
            if (callHandler != null)
            {
                callHandler.ParticipantCollectionUpdated -= OnParticipantCollectionUpdated;
                callHandler.ParticipantUpdated -= OnParticipantUpdated;
                callHandler.SelfParticipantUpdated -= OnSelfParticipantUpdated;
            }
        }

        /// <summary>
        /// The cache is checked first. On a miss or a blank value, the Graph lookup is tried, then
        /// the standby identity, and the result is cached under the identity Id.
        /// </summary>
        private RosterParticipant GetRosterParticipantForGraphCallParticipant(Participant participant)
        {
            var identityId = participant.GetPrimaryIdentity().Id;
            idToEmailMap.TryGetValue(identityId, out var email);
            if (string.IsNullOrWhiteSpace(email))
            {
                // Example: a non-guest User with identity Id "abc" and no interceptor gets null
                // from the Graph lookup, so the standby value "trusted:abc" is used and cached.
                email = GetIdentityFromGraphApi(participant) ?? GetStandbyIdentity(participant);
                idToEmailMap[identityId] = email;
            }

            return new RosterParticipant(
                participant.Id,
                email,
                participant.DisplayName,
                participant.IsSendingVideo(),
                participant.IsSharingPresentation(),
                participant.IsInLobby);
        }

        private string GetIdentityFromGraphApi(Participant participant)
        {
            if (participant.GetPrimaryIdentity().Type != IdentityType.User)
            {
                return null;
            }

            var identity = participant.GetPrimaryIdentity();

            try
            {
                // Blocks on the task. A failure surfaces as an exception here, is logged and
                // swallowed, and falls through to return null so the caller uses the standby
                // identity. A null interceptor also yields null.
                return identityInterceptor?.Invoke(identity.Id).Result;
            }
            catch (Exception e)
            {
                logger.Warn(e, "Error occured while getting email for " + identity.Id);
            }

            return null;
        }

        private string GetStandbyIdentity(Participant participant)
        {
            var identity = participant.GetPrimaryIdentity();
            var isUser = identity?.Type == IdentityType.User || identity?.Type == IdentityType.SpoolUser;
            var primaryId = participant.GetPrimaryIdentityId();
            // Only non-guest User or SpoolUser identities get the "trusted:" prefix on their
            // identity Id; every other participant keeps GetPrimaryIdentityId's value.
            if (isUser && !participant.IsGuest())
            {
                primaryId = string.Format(CultureInfo.InvariantCulture, "trusted:{0}", identity.Id);
            }

            return primaryId;
        }

        private ImmutableList<RosterParticipant> AddParticipants(IImmutableList<Participant> addedParticipants)
        {
            var rosterParticipants = ImmutableList.CreateBuilder<RosterParticipant>();
            foreach (var addedParticipant in addedParticipants)
            {
                logger.Info()
                    .Message("Participant Added")
                    .Add("AppId", appId)
                    .Add("ParticipantId", addedParticipant.Id)
                    .Add("PrimaryIdentityId", addedParticipant.GetPrimaryIdentityId())
                    .Add("DisplayName", addedParticipant.DisplayName)
                    .Add("IsMuted", addedParticipant.IsMuted)
                    .Add("IsInLobby", addedParticipant.IsInLobby)
                    .Add("IsGuest", addedParticipant.IsGuest())
                    .Add("SendAudioStreamMSI", addedParticipant.GetSendAudioStream()?.SourceId)
                    .Add("SendVideoStreamMSI", addedParticipant.GetSendVideoStream()?.SourceId)
                    .SetCorrelationContext(correlationContext)
                    .Write();

                // TryAdd keeps an existing entry with the same Id, but a roster entry is still
                // produced and sharing is re-checked for the added object.
                participants.TryAdd(addedParticipant.Id, addedParticipant);

                var rosterParticipant = GetRosterParticipantForGraphCallParticipant(addedParticipant);

                rosterParticipants.Add(rosterParticipant);

                // A participant that joins while already presenting is subscribed here.
                SwitchSharerIfNeeded(addedParticipant);
            }

            return rosterParticipants.ToImmutable();
        }

        private ImmutableList<string> RemoveParticipants(IImmutableList<Participant> removedParticipants)
        {
            var removedParticipantIds = ImmutableList.CreateBuilder<string>();
            foreach (var removedParticipant in removedParticipants)
            {
                logger.Info()
                    .Message("Participant Removed")
                    .Add("AppId", appId)
                    .Add("ParticipantId", removedParticipant.Id)
                    .Add("PrimaryIdentityId", removedParticipant.GetPrimaryIdentityId())
                    .Add("DisplayName", removedParticipant.DisplayName)
                    .Add("IsMuted", removedParticipant.IsMuted)
                    .Add("IsInLobby", removedParticipant.IsInLobby)
                    .Add("IsGuest", removedParticipant.IsGuest())
                    .Add("SendAudioStreamMSI", removedParticipant.GetSendAudioStream()?.SourceId)
                    .Add("SendVideoStreamMSI", removedParticipant.GetSendVideoStream()?.SourceId)
                    .SetCorrelationContext(correlationContext)
                    .Write();

                // Removal happens before the VBSS check, which unsubscribes only if this
                // participant was the recorded sharer.
                participants.TryRemove(removedParticipant.Id, out _);

                removedParticipantIds.Add(removedParticipant.Id);

                UnsubscribeFromVbss(removedParticipant);
            }

            return removedParticipantIds.ToImmutable();
        }

        private void UpdateParticipant(Participant participant)
        {
            logger.Info()
                .Message("Participant Updated")
                .Add("AppId", appId)
                .Add("ParticipantId", participant.Id)
                .Add("PrimaryIdentityId", participant.GetPrimaryIdentityId())
                .Add("DisplayName", participant.DisplayName)
                .Add("IsMuted", participant.IsMuted)
                .Add("IsInLobby", participant.IsInLobby)
                .Add("IsGuest", participant.IsGuest())
                .Add("SendAudioStreamMSI", participant.GetSendAudioStream()?.SourceId)
                .Add("SendVideoStreamMSI", participant.GetSendVideoStream()?.SourceId)
                .SetCorrelationContext(correlationContext)
                .Write();

            //
            // Update the existing collection - it doesn't matter if it's a lobby or not
            //
            participants[participant.Id] = participant;

            // Runs after the dictionary write so lobby changes and new stream ids for this
            // participant reach the media session.
            UpdateMediaSessionTagToMsiMap();

            SwitchSharerIfNeeded(participant);
        }

        private void UpdateMediaSessionTagToMsiMap()
        {
            //
            // Update the tags based off the actual roster participants (i.e. not the lobby participants)
            //
            var participantsRx = participants.Values.Where(participant => !participant.IsInLobby)
                .Where(participant => participantIdToTagMap.ContainsKey(participant.Id));

            var tagToMsiMap = participantsRx.Select(participant =>
                {
                    var sendAudioStreamSsrc = participant.GetSendAudioStream()?.SourceId;
                    var sendVideoStreamSsrc = participant.GetSendVideoStream()?.SourceId;
                    // A missing or non-numeric SourceId becomes null rather than failing. For
                    // example, "12345" gives 12345, and null gives null.
                    var participantMsiDesc = new ParticipantMsiDesc(
                        uint.TryParse(sendAudioStreamSsrc, out var audioSsrc) ? audioSsrc : (uint?)null,
                        uint.TryParse(sendVideoStreamSsrc, out var videoSsrc) ? videoSsrc : (uint?)null);
                    var tag = participantIdToTagMap[participant.Id];
                    return (tag, participantMsiDesc);
                })
                .ToImmutableDictionary(x => x.tag, x => x.participantMsiDesc);

            mediaSession.UpdateTagToMsiMap(tagToMsiMap);
        }

        /// <summary>
        /// Given a Graph API call participant, this either subscribes or unsubscribes to VBSS depending
        /// on if they are presenting
        /// </summary>
        private void SwitchSharerIfNeeded(Participant participant)
        {
            if (participant.IsSharingPresentation())
            {
                SubscribeToVbss(participant);

                return;
            }

            UnsubscribeFromVbss(participant);
        }

        private void SubscribeToVbss(Participant participant)
        {
            // NumberStyles.None accepts digits only, with no sign or whitespace. Any other id
            // throws FormatException, and a value above uint.MaxValue throws OverflowException.
            var vbssStreamMsi = uint.Parse(participant.GetSendVbssStream().SourceId, NumberStyles.None, NumberFormatInfo.InvariantInfo);

            logger.Info()
                .Message("Participant started sharing")
                .Add("sharerParticipantId", participant.Id)
                .Add("vbssStreamMsi", vbssStreamMsi)
                .SetCorrelationContext(correlationContext)
                .Write();

            // The sharer is recorded before subscribing, so a later unsubscribe for this Id is
            // matched.
            sharerParticipantId = participant.Id;
            mediaSession.SubscribeToVbssStream(vbssStreamMsi);
        }

        /// <summary>
        /// Actually this is a one shot subscribe/unsubscribe. If the participant is NOT the sharer, we do nothing.
        /// </summary>
        /// <param name="participant">The <see cref="Participant"/> who just stopped sharing video</param>
        private void UnsubscribeFromVbss(Participant participant)
        {
            // Compares by Id against the one recorded sharer. Non-sharers, and every participant
            // when no sharer is set, cause no call.
            var participantIsSharer = sharerParticipantId == participant.Id;

            if (participantIsSharer)
            {
                logger.Info()
                    .Message("Participant is no longer sharing")
                    .Add("sharerParticipantId", sharerParticipantId)
                    .SetCorrelationContext(correlationContext)
                    .Write();

                sharerParticipantId = null;
                mediaSession.UnsubscribeFromVbssStream();
            }
        }

        private void OnParticipantCollectionUpdated(object sender, GraphCallParticipantCollectionUpdatedEventArgs e)
        {
            // Additions are processed before removals. The callback receives the added entries and
            // removed Ids, with the updated list left null.
            var rosterParticipants = AddParticipants(e.AddedParticipants);
            var removedParticipantIds = RemoveParticipants(e.RemovedParticipants);
            rosterUpdate?.Invoke(this, new RosterUpdateEventArgs(rosterParticipants, null, removedParticipantIds));
        }

        private void OnParticipantUpdated(object sender, GraphCallParticipantUpdatedEventArgs e)
        {
            var participant = e.Participant;
            UpdateParticipant(participant);
            var rosterParticipantUpdate = GetRosterParticipantForGraphCallParticipant(participant);

            // Only the updated list is set, with exactly one entry; the added and removed lists
            // are null.
            var rosterUpdateEventArgs = new RosterUpdateEventArgs(null, ImmutableList<RosterParticipant>.Empty.Add(rosterParticipantUpdate), null);
            rosterUpdate?.Invoke(this, rosterUpdateEventArgs);
        }

        private void OnSelfParticipantUpdated(object sender, GraphCallParticipantUpdatedEventArgs e)
        {
            var participant = e.Participant;

            logger.Info()
                .Message("Self Participant Updated")
                .Add("AppId", appId)
                .Add("ParticipantId", participant.Id)
                .Add("PrimaryIdentityId", participant.GetPrimaryIdentityId())
                .Add("DisplayName", participant.DisplayName)
                .Add("IsMuted", participant.IsMuted)
                .Add("IsInLobby", participant.IsInLobby)
                .Add("IsGuest", participant.IsGuest())
                .Add("IsPresenting", participant.IsSharingPresentation())
                .Add("SendAudioStreamMSI", participant.GetSendAudioStream()?.SourceId)
                .Add("SendVideoStreamMSI", participant.GetSendVideoStream()?.SourceId)
                .SetCorrelationContext(correlationContext)
                .Write();

            // The event fires before the property is stored, so handlers reading
            // SelfParticipantIsInLobby still see the previous value.
            SelfParticipantInLobbyStateUpdated?.Invoke(this, new InLobbyStateUpdatedEventArgs(participant.IsInLobby));
            SelfParticipantIsInLobby = participant.IsInLobby;
            // A muted self participant is unmuted only once it is out of the lobby; while in the
            // lobby, mute is left alone.
            if (participant.IsMuted && !participant.IsInLobby)
            {
                callHandler.Unmute();
            }
        }
    }
}
