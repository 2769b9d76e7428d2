/*
 * Wraps a byte RTP payload type in a value type with value equality. It converts to byte
 * implicitly, while turning a byte into one needs an explicit cast.
 */
using System;

namespace Quabelix.Gateway.Media.Pmx
{
    public readonly struct RtpPayloadType : IEquatable<RtpPayloadType>
    {
        /// <summary>
        /// Presets for 96 to 100. Any other byte can be wrapped through the constructor or the
        /// explicit cast.
        /// </summary>
        public static readonly RtpPayloadType dynamic96 = new RtpPayloadType(96);
        public static readonly RtpPayloadType dynamic97 = new RtpPayloadType(97);
        public static readonly RtpPayloadType dynamic98 = new RtpPayloadType(98);
        public static readonly RtpPayloadType dynamic99 = new RtpPayloadType(99);
        public static readonly RtpPayloadType dynamic100 = new RtpPayloadType(100);

        public RtpPayloadType(byte pt)
        {
            Value = pt;
        }

        public byte Value { get; }

        public static implicit operator byte(RtpPayloadType pt)
        {
            return pt.Value;
        }

        public static explicit operator RtpPayloadType(byte pt)
        {
            return new RtpPayloadType(pt);
        }

        public static bool operator ==(RtpPayloadType left, RtpPayloadType right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RtpPayloadType left, RtpPayloadType right)
        {
            return !(left == right);
        }

        public bool Equals(RtpPayloadType other)
        {
            return Value == other.Value;
        }

        /// <summary>
        /// A boxed RtpPayloadType compares by value, and anything else goes to byte.Equals. So a
        /// boxed byte 96 equals the type for 96, but a boxed int 96 does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is RtpPayloadType ? Equals((RtpPayloadType)obj) : Value.Equals(obj);
        }

        public override int GetHashCode() => Value.GetHashCode();
    }
}
