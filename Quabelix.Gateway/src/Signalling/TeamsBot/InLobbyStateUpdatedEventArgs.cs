/*
 * Event payload carrying one boolean lobby flag, set in the constructor and read-only afterwards.
 */
using System;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public class InLobbyStateUpdatedEventArgs : EventArgs
    {
        public InLobbyStateUpdatedEventArgs(bool isInLobby)
        {
            this.IsInLobby = isInLobby;
        }

        public bool IsInLobby { get; }
    }
}
