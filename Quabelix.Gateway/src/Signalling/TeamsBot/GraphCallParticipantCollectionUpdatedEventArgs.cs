/*
 * Event payload that carries two immutable lists of call participants, one for those added and one
 * for those removed. Both lists are set once in the constructor and exposed read-only.
 */
using System;
using System.Collections.Immutable;
using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public sealed class GraphCallParticipantCollectionUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Both lists are stored exactly as passed, with no null check.
        /// </summary>
        public GraphCallParticipantCollectionUpdatedEventArgs(IImmutableList<Participant> addedParticipants, IImmutableList<Participant> removedParticipants)
        {
            this.AddedParticipants = addedParticipants;
            this.RemovedParticipants = removedParticipants;
        }

        public IImmutableList<Participant> AddedParticipants { get; }

        public IImmutableList<Participant> RemovedParticipants { get; }
    }
}
