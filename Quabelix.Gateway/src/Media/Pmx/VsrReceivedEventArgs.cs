/*
 * Event data that pairs a stream index and a tag with an immutable list of VsrEntry values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class VsrReceivedEventArgs : EventArgs
    {
        public VsrReceivedEventArgs(int streamIdx, uint tag, IImmutableList<VsrEntry> vsrEntries)
        {
            StreamIdx= streamIdx;
            Tag= tag;
            VsrEntries = vsrEntries;
        }

        /// <summary>
        /// Copies the sequence into an immutable list before chaining, so later changes to the
        /// source don't reach the event; a null sequence throws.
        /// </summary>
        public VsrReceivedEventArgs(int streamIdx, uint tag, IEnumerable<VsrEntry> vsrEntries)
            : this(streamIdx, tag, vsrEntries.ToImmutableList())
        {
        }


        public int StreamIdx { get; }

        public uint Tag { get; }
        
        public IImmutableList<VsrEntry> VsrEntries { get; }
    }
}
