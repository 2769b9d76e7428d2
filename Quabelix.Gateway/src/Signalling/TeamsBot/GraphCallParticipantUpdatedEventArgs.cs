/*
 * Event payload holding a single call participant, which is set once in the constructor and
 * exposed through a read-only property.
 */
using System;
using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public sealed class GraphCallParticipantUpdatedEventArgs : EventArgs
    {
        public GraphCallParticipantUpdatedEventArgs(Participant participant)
        {
            this.Participant = participant;
        }

        public Participant Participant { get; }
    }
}
