using System;
using System.Collections.Generic;


namespace Quabelix.Util
{

    /// <summary>
    /// Carries the bytes of one complete pipe message.
    /// </summary>
    public sealed class NamedPipeMessageReceivedEventArgs : EventArgs
    {

        public NamedPipeMessageReceivedEventArgs(byte[] data)
        {
            Data = data;
        }


        /// <summary>
        /// Exposed read-only so handlers cannot change the received bytes.
        /// </summary>
        public IReadOnlyList<byte> Data { get; }

    }

}
