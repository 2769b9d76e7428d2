/*
 * Carries the participant map that the audio and video streamers invert in Configure; its keys
 * become the tags they send, and the dictionary is held by reference.
 */
using System.Collections.Generic;
using Quabelix.Gateway.Media.Teams;

namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public class PmxStreamerConfiguration
    {
        public PmxStreamerConfiguration(IReadOnlyDictionary<uint, ParticipantMsiDesc> teamsToPmxParticipantsMap)
        {
            TeamsToPmxParticipantsMap = teamsToPmxParticipantsMap;
        }
        
        public IReadOnlyDictionary<uint, ParticipantMsiDesc> TeamsToPmxParticipantsMap { get; }
    }
}
