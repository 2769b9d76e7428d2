/*
 * Pairs a stream's media SSRC with the SSRC of its RTX stream. RtpMediaParticipant keeps lists of
 * these per stream and uses the Ssrc of entry 0 as the stream's primary SSRC.
 */
using System;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class VideoSsrcDesc : IEquatable<VideoSsrcDesc>
    {
        public VideoSsrcDesc(uint ssrc, uint rtxSsrc)
        {
            Ssrc = ssrc;
            RtxSsrc = rtxSsrc;
        }

        public uint Ssrc { get; }
        public uint RtxSsrc { get; }

        public static bool operator ==(VideoSsrcDesc left, VideoSsrcDesc right)
        {
            return left is not null ? left.Equals(right) : right is null;
        }

        public static bool operator !=(VideoSsrcDesc left, VideoSsrcDesc right)
        {
            return !(left == right);
        }

        public bool Equals(VideoSsrcDesc other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Both SSRCs must match, so two pairs with the same media SSRC but different RTX SSRCs
            // are unequal.
            return
                Ssrc == other.Ssrc &&
                RtxSsrc == other.RtxSsrc;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VideoSsrcDesc);
        }

        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(Ssrc, RtxSsrc);
        }
    }
}
