/*
 * Defines immutable data carried by roster update events. RosterParticipant is a snapshot of one
 * participant: its identity, display name and video, presentation and lobby flags.
 * RosterUpdateEventArgs groups participants that were added, updated or removed, with removed
 * participants given only by id.
 */
using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public sealed class RosterParticipant
    {
        public RosterParticipant(
            string id,
            string identity,
            string displayName,
            bool isSendingVideo,
            bool isSharingPresentation,
            bool isInLobby)
        {
            // Id is the only required value; identity and display name may be null.
            this.Id = id ?? throw new ArgumentNullException(nameof(id));
            this.Identity = identity;
            this.DisplayName = displayName;
            this.IsSendingVideo = isSendingVideo;
            this.IsSharingPresentation = isSharingPresentation;
            this.IsInLobby = isInLobby;
        }

        public string Id { get; }

        public string Identity { get; }

        public string DisplayName { get; }

        public bool IsSendingVideo { get; }

        public bool IsSharingPresentation { get; }

        public bool IsInLobby { get; }
    }

    public sealed class RosterUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Each list falls back to an empty list when omitted or null, so consumers can iterate all
        /// three properties without null checks. For example, new
        /// RosterUpdateEventArgs(removedParticipants: ids) yields empty added and updated lists.
        /// </summary>
        public RosterUpdateEventArgs(
            IImmutableList<RosterParticipant> addedParticipants = null,
            IImmutableList<RosterParticipant> updatedParticipants = null,
            IImmutableList<string> removedParticipants = null)
        {
            this.AddedParticipants = addedParticipants ?? ImmutableList<RosterParticipant>.Empty;
            this.UpdatedParticipants = updatedParticipants ?? ImmutableList<RosterParticipant>.Empty;
            this.RemovedParticipants = removedParticipants ?? ImmutableList<string>.Empty;
        }

        public IImmutableList<RosterParticipant> AddedParticipants { get; }

        public IImmutableList<RosterParticipant> UpdatedParticipants { get; }

        public IImmutableList<string> RemovedParticipants { get; }
    }
}
