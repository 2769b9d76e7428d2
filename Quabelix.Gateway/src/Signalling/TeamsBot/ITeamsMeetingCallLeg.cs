/*
 * Callee leg that raises roster, recording, lobby and transcription updates. It can request or
 * cancel the presenter role. It takes an immutable map from string participant id to uint tag.
 */
using System;

using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsMeetingCallLeg : ICalleeLeg
    {
        event EventHandler<RosterUpdateEventArgs> RosterUpdated;
        event EventHandler<RecordingStateUpdatedEventArgs> RecordingStateUpdated;
        event EventHandler<InLobbyStateUpdatedEventArgs> LobbyStateUpdated;
        event EventHandler<TranscriptionStateUpdatedEventArgs> TranscriptionStateUpdated;

        void RequestPresenterRole();
        void CancelPresenterRole();

        void UpdateParticipantIdToTagMap(System.Collections.Immutable.IImmutableDictionary<string, uint> participantIdToTagMap);
    }
}
