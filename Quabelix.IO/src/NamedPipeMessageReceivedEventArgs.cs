/*
 * Carries a received message's bytes to handlers, exposing the given array as a read-only list.
 */
using System;
using System.Collections.Generic;

namespace Quabelix.IO
{
    public sealed class NamedPipeMessageReceivedEventArgs : EventArgs
    {
        public NamedPipeMessageReceivedEventArgs(byte[] data)
            => Data = data;

        public IReadOnlyList<byte> Data { get; }
    }
}
