/*
 * Pairs an audio codec with an RTP payload type as an immutable value for the receive side.
 * Equality and hashing cover both fields, so two instances built from the same codec and payload
 * type compare equal, hash alike and work as dictionary or set keys.
 */
using System;
using Quabelix.PmxSharp;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class RtpAudioReceiveDescription : IEquatable<RtpAudioReceiveDescription>
    {
        public RtpAudioReceiveDescription(Codec codec, RtpPayloadType pt)
        {
            this.Codec       = codec;
            this.PayloadType = pt;
        }

        public Codec Codec { get; }

        public RtpPayloadType PayloadType { get; }

        /// <summary>
        /// Two nulls are equal and a null never equals a non-null, so Equals is called only on a
        /// non-null left side.
        /// </summary>
        public static bool operator ==(RtpAudioReceiveDescription left, RtpAudioReceiveDescription right)
            => left is null ? right is null : left.Equals(right);

        public static bool operator !=(RtpAudioReceiveDescription left, RtpAudioReceiveDescription right)
            => !(left == right);

        public bool Equals(RtpAudioReceiveDescription other)
        {
            if (other is null) return false;
            // The reference check is only a shortcut, since field comparison would give the same
            // result.
            if (ReferenceEquals(this, other)) return true;

            return
                this.Codec == other.Codec &&
                this.PayloadType == other.PayloadType;
        }

        public override bool Equals(object obj) => this.Equals(obj as RtpAudioReceiveDescription);

        public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.Codec, this.PayloadType);
    }
}
