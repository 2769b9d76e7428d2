/*
 * One step in roster processing: each method gets the update plus the next delegate, so the step
 * decides whether and with what to call next.
 */
using System.Collections.Immutable;

using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsRosterProcessor
    {
        void ParticipantCollectionUpdated(
            IImmutableList<Participant> addedParticipants,
            IImmutableList<Participant> removedParticipants,
            ParticipantCollectionUpdatedDelegate next);

        void ParticipantUpdated(Participant updatedParticipant, ParticipantUpdatedDelegate next);
    }
}
