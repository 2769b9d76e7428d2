/*
 * Caller leg that raises events when a presentation starts or stops and when the roster is
 * updated. It sends roster updates, and it sends recording, lobby and transcription state as
 * booleans.
 */
using System;

using Quabelix.Gateway.Signalling.Core;
using Quabelix.McuApi;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public interface IMcuCallLeg : ICallerLeg
    {
        event EventHandler<EventArgs> PresentationStart;
        event EventHandler<EventArgs> PresentationStop;
        event EventHandler<RosterUpdatedEventArgs> RosterUpdated;

        void SendRosterUpdate(McuApi.Protocol.RosterUpdate rosterUpdate);
        void SendRecordingStateUpdate(bool isRecorded);
        void SendLobbyStateUpdate(bool isInLobby);
        void SendTranscriptionStateUpdate(bool isTranscribing);
    }
}
