/*
 * Sends H264 video buffers to the endpoint, tagged with the participant whose video source ID
 * matches the packet's. Configure rebuilds the ID-to-tag lookup from the participant map by the
 * same rules as the audio streamer. Before Configure is called the lookup is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Quabelix.Gateway.Media.Teams;

namespace Quabelix.Gateway.Media.Pmx.Streamers
{
    public class PmxVideoData
    {
        public PmxVideoData(byte[] data, uint mediaSourceId, int recvStreamIdx)
        {
            MediaSourceId = mediaSourceId;
            StreamIdx = recvStreamIdx;
            Data = data;
        }

        public byte[] Data { get; }

        public uint MediaSourceId { get; } // this is currently used for mapping teams video participant to pmx participant

        public int StreamIdx { get; }
    }
    
    public class PmxVideoStreamer : IPmxVideoStreamer
    {
        private readonly IAppMediaEndpoint pmxEndpoint;
        
        private IReadOnlyDictionary<uint, uint> videoMsiToTagMap = System.Collections.Immutable.ImmutableDictionary<uint, uint>.Empty;

        public PmxVideoStreamer(IAppMediaEndpoint pmxEndpoint)
        {
            this.pmxEndpoint = pmxEndpoint ?? throw new ArgumentNullException(nameof(pmxEndpoint));
        }

        public void Send(PmxVideoData packet)
        {
            // Unlike audio, an unmapped source ID drops nothing: the buffer is still sent, with a
            // null tag.
            var tag = GetTagFromVideoMsi(packet.MediaSourceId);
            pmxEndpoint.SendH264VideoBuffer(packet.StreamIdx, packet.Data, tag);
        }

        public void Configure(PmxStreamerConfiguration data)
        {
            // Entries without a video ID are skipped, and IDs claimed by two or more participants
            // are left out, so {5: 40, 6: 40, 7: 41} yields {41: 7}.
            videoMsiToTagMap = data
                .TeamsToPmxParticipantsMap
                .Where(x => x.Value.VideoMsi != null)
                .GroupBy(x => x.Value.VideoMsi)
                .Where(g => g.Count() == 1)
                .SelectMany(g => g)
                .Select(x => (x.Value.VideoMsi.Value, x.Key))
                .ToImmutableDictionary(x => x.Value, x => x.Key);
        }

        private uint? GetTagFromVideoMsi(uint msi)
        {
            return videoMsiToTagMap.TryGetValue(msi, out var tag) ? tag : (uint?)null;
        }
    }
}
