/*
 * Event payload that holds pexcision ids as an immutable list. The IEnumerable constructor copies
 * the sequence with ToImmutableList. A null sequence passes through ?. as null, so the main
 * constructor throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Quabelix.PmxSharp
{
    public class PexcisionParticipantListChangedEventArgs : EventArgs
    {
        public PexcisionParticipantListChangedEventArgs(IImmutableList<uint> pexcisionIds)
        {
            PexcisionIds = pexcisionIds ?? throw new ArgumentNullException(nameof(pexcisionIds));   
        }

        public PexcisionParticipantListChangedEventArgs(IEnumerable<uint> pexcisionIds)
            : this(pexcisionIds?.ToImmutableList())
        {
        }

        public IImmutableList<uint> PexcisionIds { get; }
    }
}
