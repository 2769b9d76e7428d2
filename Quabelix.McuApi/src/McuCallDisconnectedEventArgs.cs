using System;

namespace Quabelix.McuApi
{
    public sealed class McuCallDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The reason is null when the MCU API itself failed.
        /// </summary>
        public McuCallDisconnectedEventArgs(string? disconnectReason)
        {
            DisconnectReason = disconnectReason;
        }

        public string? DisconnectReason { get; }
    }
}
