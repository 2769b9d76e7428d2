/*
 * Disposable participant tracker that reports whether the self participant is in the lobby and
 * raises an event when that state changes. It takes a participant-id-to-tag map and is configured
 * with a call handler.
 */
using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface IParticipantsManager : IDisposable
    {
        #region Local events

        event EventHandler<InLobbyStateUpdatedEventArgs> SelfParticipantInLobbyStateUpdated;

        #endregion // Local events

        bool SelfParticipantIsInLobby { get; }

        void SetIdToMap(IImmutableDictionary<string, uint> participantIdToTagMap);

        void ConfigureCallHandler(ITeamsMeetingCallHandler callHandler);
    }
}
