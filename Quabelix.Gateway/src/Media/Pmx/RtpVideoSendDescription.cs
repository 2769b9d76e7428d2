/*
 * Holds, immutably, the send-side video settings: a bandwidth cap in kbps, a codec, and the media
 * and RTX payload types, with value equality over all four. RtpMediaParticipant reads the
 * bandwidth for session caps and presentation pacing, and the payload types for output codecs and
 * RTX send mappings.
 */
using System;
using Quabelix.PmxSharp;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class RtpVideoSendDescription : IEquatable<RtpVideoSendDescription>
    {
        public RtpVideoSendDescription(int bandwidthKbps, Codec codec, RtpPayloadType pt, RtpPayloadType rtxPt)
        {
            BandwidthKbps = bandwidthKbps;
            Codec = codec;
            PayloadType = pt;
            RtxPayloadType = rtxPt;
        }

        public int BandwidthKbps { get; }
        public Codec Codec { get;}
        public RtpPayloadType PayloadType { get; }
        public RtpPayloadType RtxPayloadType { get; }

        public static bool operator ==(RtpVideoSendDescription left, RtpVideoSendDescription right)
        {
            // Two nulls are equal, one null against a non-null is unequal, and otherwise Equals
            // decides.
            return left is not null ? left.Equals(right) : right is null;
        }

        public static bool operator !=(RtpVideoSendDescription left, RtpVideoSendDescription right)
        {
            return !(left == right);
        }

        public bool Equals(RtpVideoSendDescription other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return
                BandwidthKbps == other.BandwidthKbps &&
                Codec == other.Codec &&
                PayloadType == other.PayloadType &&
                RtxPayloadType == other.RtxPayloadType;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RtpVideoSendDescription);
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(BandwidthKbps, Codec, PayloadType, RtxPayloadType);
        }
    }
}
