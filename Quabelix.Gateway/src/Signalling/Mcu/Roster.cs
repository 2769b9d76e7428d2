using Quabelix.McuApi.Protocol;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public class Roster
    {
        /// <summary>
        /// Returns a copy, so callers can change it without affecting the stored roster.
        /// </summary>
        public RosterParticipants GetParticipants()
        {
            return rosterParticipants.Clone();
        }

        /// <summary>
        /// Replaces the stored roster and returns what changed since the last call.
        /// </summary>
        public RosterUpdate SetParticipants(RosterParticipants newRosterParticipants)
        {
            return rosterParticipants.Update(newRosterParticipants);
        }

        private readonly RosterParticipants rosterParticipants = new RosterParticipants();
    }
}
