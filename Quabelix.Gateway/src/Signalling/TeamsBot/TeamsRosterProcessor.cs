/*
 * Delegate types for roster processing: one takes lists of added and removed participants, the
 * other takes a single updated participant.
 */
using System.Collections.Immutable;

using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public delegate void ParticipantCollectionUpdatedDelegate(
        IImmutableList<Participant> addedParticipants,
        IImmutableList<Participant> removedParticipants);

    public delegate void ParticipantUpdatedDelegate(Participant updatedParticipant);
}
