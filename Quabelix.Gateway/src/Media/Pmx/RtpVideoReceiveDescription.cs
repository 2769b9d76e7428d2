/*
 * Holds, immutably, how received video is described: a codec plus its media and RTX payload types,
 * compared by value over all three.
 */
using System;
using Quabelix.PmxSharp;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class RtpVideoReceiveDescription : IEquatable<RtpVideoReceiveDescription>
    {
        public RtpVideoReceiveDescription(Codec codec, RtpPayloadType pt, RtpPayloadType rtxPt)
        {
            Codec = codec;
            PayloadType = pt;
            RtxPayloadType = rtxPt;
        }

        public Codec Codec { get;}
        public RtpPayloadType PayloadType { get; }
        public RtpPayloadType RtxPayloadType { get; }

        public static bool operator ==(RtpVideoReceiveDescription left, RtpVideoReceiveDescription right)
        {
            // Two nulls are equal, one null against a non-null is unequal, and otherwise Equals
            // decides.
            return left is not null ? left.Equals(right) : right is null;
        }

        public static bool operator !=(RtpVideoReceiveDescription left, RtpVideoReceiveDescription right)
        {
            return !(left == right);
        }

        public bool Equals(RtpVideoReceiveDescription other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return
                Codec == other.Codec &&
                PayloadType == other.PayloadType &&
                RtxPayloadType == other.RtxPayloadType;
        }

        public override bool Equals(object obj)
        {
            // An object of another type becomes null through the as cast, so Equals returns false.
            return Equals(obj as RtpVideoReceiveDescription);
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(Codec, PayloadType, RtxPayloadType);
        }
    }
}
