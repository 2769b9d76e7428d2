/*
 * Client-side contract for one call: accept with local media, push roster, recording, lobby and
 * transcription state, or reject or disconnect asynchronously, while raising roster-updated and
 * disconnected events.
 */
using System;
using System.Threading.Tasks;
using Quabelix.McuApi.Protocol;

namespace Quabelix.McuApi
{
    public interface IMcuCallClient
    {
        event EventHandler<RosterUpdatedEventArgs> RosterUpdated;
        event EventHandler<EventArgs> Disconnected;

        void Accept (MediaData localMedia);
        void SendRosterUpdate (RosterUpdate rosterUpdate);
        void SendRecordingStateUpdate (bool isRecorded);
        void SendLobbyStateUpdate(bool isInLobby);
        void SendTranscriptionStateUpdate(bool isTranscribing);
        Task RejectAsync ();
        Task DisconnectAsync ();
    }
}
