/*
 * Forwards audio buffers to an app media endpoint and translates the active-speaker IDs in each
 * packet into participant tags. Configure builds the ID-to-tag lookup from a participant map.
 * Until Configure is called the lookup is empty, so Send passes no active speakers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Quabelix.Gateway.Media.Teams;

namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public class PmxAudioData
    {
        public PmxAudioData(byte[] data, uint[] activeSpeakers)
        {
            Data = data;
            ActiveSpeakers = activeSpeakers;
        }

        public byte[] Data { get; }
        
        public uint[] ActiveSpeakers { get; }
    }
    
    public class PmxAudioStreamer : IPmxAudioStreamer
    {
        private readonly IAppMediaEndpoint pmxEndpoint;
        
        private IReadOnlyDictionary<uint, uint> audioMsiToTagMap = System.Collections.Immutable.ImmutableDictionary<uint, uint>.Empty;

        public PmxAudioStreamer(IAppMediaEndpoint pmxEndpoint)
        {
            this.pmxEndpoint = pmxEndpoint ?? throw new ArgumentNullException(nameof(pmxEndpoint));
        }

        public void Send(PmxAudioData packet)
        {
            // Speaker IDs with no tag are dropped rather than sent, so the array can be shorter
            // than packet.ActiveSpeakers.
            var activeSpeakers = packet.ActiveSpeakers.Select(GetTagFromAudioMsi)
                .Where(tag => tag.HasValue)
                .Select(tag => tag.Value)
                .ToArray();
            
            pmxEndpoint.SendRawAudioBuffer(packet.Data, 16000, activeSpeakers);
        }

        public void Configure(PmxStreamerConfiguration configuration)
        {
            // Inverts the map to audio ID → key and replaces the old lookup as a whole.
            // Participants without an audio ID are skipped, and an ID shared by several
            // participants is dropped entirely: {1: 100, 2: 100, 3: 200} gives {200: 3}.
            audioMsiToTagMap = configuration
                .TeamsToPmxParticipantsMap
                .Where(x => x.Value.AudioMsi != null)
                .GroupBy(x => x.Value.AudioMsi)
                .Where(g => g.Count() == 1)
                .SelectMany(g => g)
                .Select(x => (x.Value.AudioMsi.Value, x.Key))
                .ToImmutableDictionary(x => x.Value, x => x.Key);
        }


        private uint? GetTagFromAudioMsi(uint msi)
        {
            return audioMsiToTagMap.TryGetValue(msi, out var tag) ? tag : (uint?) null;
        }
    }
}
