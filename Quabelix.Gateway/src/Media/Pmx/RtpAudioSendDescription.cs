/*
 * Describes the send side of an audio stream as an immutable value: a bandwidth, a codec and an
 * RTP payload type. Equality and hashing cover all three fields, so two descriptions with the same
 * codec and payload type but bandwidths of 32 and 64 are unequal.
 */
using System;
using Quabelix.PmxSharp;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class RtpAudioSendDescription : IEquatable<RtpAudioSendDescription>
    {
        public RtpAudioSendDescription(int bandwidthKbps, Codec codec, RtpPayloadType pt)
        {
            this.BandwidthKbps = bandwidthKbps;
            this.Codec         = codec;
            this.PayloadType   = pt;
        }

        /// <summary>
        /// Stored as given, with no range check, so zero or negative values are accepted.
        /// </summary>
        public int BandwidthKbps { get; }

        public Codec Codec { get; }

        public RtpPayloadType PayloadType { get; }

        public static bool operator ==(RtpAudioSendDescription left, RtpAudioSendDescription right)
            => left is null ? right is null : left.Equals(right);

        public static bool operator !=(RtpAudioSendDescription left, RtpAudioSendDescription right)
            => !(left == right);

        public bool Equals(RtpAudioSendDescription other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            return
                this.BandwidthKbps == other.BandwidthKbps &&
                this.Codec         == other.Codec &&
                this.PayloadType   == other.PayloadType;
        }

        public override bool Equals(object obj) => this.Equals(obj as RtpAudioSendDescription);

        /// <summary>
        /// Hashes exactly the fields Equals compares, so equal instances always produce the same
        /// hash.
        /// </summary>
        public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.BandwidthKbps, this.Codec, this.PayloadType);
    }
}
