/*
 * Input variant that also records a pexcision id given at construction, alongside the input id
 * passed to the base class.
 */
using System;

namespace Quabelix.PmxSharp
{
    internal class PexcisionAudioInput : Input, IPexcisionAudioInput
    {
        public PexcisionAudioInput(PmxRoot pmxRoot, uint id, uint pexcisionId, Action<uint> disposingCallback)
            : base(pmxRoot, id, disposingCallback)
        {
            PexcisionId = pexcisionId;
        }

        public uint PexcisionId { get; }
    }
}
