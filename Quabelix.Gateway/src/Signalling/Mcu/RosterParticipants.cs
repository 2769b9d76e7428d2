using Quabelix.McuApi.Protocol;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Quabelix.Gateway.Signalling.Mcu
{
    /// <summary>
    /// Participants keyed by participant Id; the class is not thread-safe.
    /// </summary>
    public class RosterParticipants
    {
        public RosterParticipants()
        {
            participants = new Dictionary<string, RosterParticipant>();
        }

        /// <summary>
        /// Copies the dictionary so the two instances never share mutable state.
        /// </summary>
        internal RosterParticipants(IDictionary<string, RosterParticipant> participants)
        {
            this.participants = new Dictionary<string, RosterParticipant>(participants);
        }

        public RosterParticipants Clone()
        {
            return new RosterParticipants(participants);
        }

        /// <summary>
        /// Takes a diff against the new roster and then replaces the contents. For example, old
        /// {a,b} and new {b',c} give added [c], removed [a], updated [b'] when b differs from b'.
        /// </summary>
        public RosterUpdate Update(RosterParticipants newRosterParticipants)
        {
            IDictionary<string, RosterParticipant> oldParticipants = this.participants;
            IDictionary<string, RosterParticipant> newParticipants = newRosterParticipants.participants;

            var added = newParticipants.Where(x => !oldParticipants.ContainsKey(x.Key)).Select(x => x.Value).ToImmutableList();
            var removed = oldParticipants.Where(x => !newParticipants.ContainsKey(x.Key)).Select(x => x.Value).ToImmutableList();
            // Entries present on both sides but unequal by Equals count as updates; equal ones are
            // left out.
            var updated = newParticipants.Where(x => oldParticipants.TryGetValue(x.Key, out RosterParticipant getValue) && !getValue.Equals(x.Value)).Select(x => x.Value).ToImmutableList();

            // Runs after the three lists are materialised by ToImmutableList, so clearing cannot
            // change them. The argument is only read, never changed.
            this.participants.Clear();
            foreach (var participant in newParticipants)
            {
                this.participants.Add(participant.Key, participant.Value);
            }

            var rosterUpdate = new RosterUpdate(added, removed, updated);

            return rosterUpdate;
        }

        public void AddParticipant(RosterParticipant participant)
        {
            // Throws on a duplicate Id.
            this.participants.Add(participant.Id, participant);
        }

        public void RemoveParticipant(string participantId)
        {
            this.participants.Remove(participantId);
        }

        public void RemoveParticipant(RosterParticipant participant)
        {
            RemoveParticipant(participant.Id);
        }

        /// <summary>
        /// Remove then add, so this works whether or not the Id is already present.
        /// </summary>
        public void UpdateParticipant(RosterParticipant participant)
        {
            RemoveParticipant(participant);
            AddParticipant(participant);
        }

        public void AddOrUpdateParticipant(RosterParticipant participant)
        {
            this.participants[participant.Id] = participant;
        }

        public RosterParticipant GetParticipant(string participantId)
        {
            // Throws KeyNotFoundException for an unknown Id; use TryGetParticipant when absence is
            // possible.
            return this.participants[participantId];
        }

        public bool TryGetParticipant(string participantId, out RosterParticipant participant)
        {
            return this.participants.TryGetValue(participantId, out participant);
        }

        private readonly Dictionary<string, RosterParticipant> participants;
    }
}
