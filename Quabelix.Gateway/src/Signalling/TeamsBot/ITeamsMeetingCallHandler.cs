/*
 * Graph call handler for a Teams meeting. It raises events when the call connects, is
 * disconnecting and disconnects, when the participant collection, a single participant or the self
 * participant changes, and when recording or transcription state changes. It exposes the call id
 * and self participant id, and it can disconnect, change the screen sharing role, mute and unmute.
 */
using System;

using Microsoft.Graph;

using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsMeetingCallHandler : IGraphCallHandler
    {
        #region Local events

        event EventHandler<EventArgs> Connected;
        event EventHandler<GraphCallDisconnectingEventArgs> Disconnecting;
        event EventHandler<EventArgs> Disconnected;

        event EventHandler<GraphCallParticipantCollectionUpdatedEventArgs> ParticipantCollectionUpdated;
        event EventHandler<GraphCallParticipantUpdatedEventArgs> ParticipantUpdated;
        event EventHandler<GraphCallParticipantUpdatedEventArgs> SelfParticipantUpdated;

        event EventHandler<RecordingStateUpdatedEventArgs> RecordingStateUpdated;
        event EventHandler<TranscriptionStateUpdatedEventArgs> TranscriptionStateUpdated;

        #endregion // Local events

        string CallId { get; }
        string SelfParticipantId { get; }

        void Disconnect();

        void ChangeScreenSharingRole(ScreenSharingRole role);

        void Mute();
        void Unmute();
    }
}
