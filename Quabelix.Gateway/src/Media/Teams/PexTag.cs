/*
 * Wraps a uint tag so it can be typed and compared as its own value. It converts implicitly back
 * to uint and only explicitly from uint, and equality and hashing follow Value.
 */
using System;

namespace Quabelix.Gateway.Media.Teams
{
    public struct PexTag : IEquatable<PexTag>
    {
        public PexTag(uint tag) => Value = tag;

        public uint Value { get; }

        public static implicit operator uint(PexTag pexTag) => pexTag.Value;

        public static explicit operator PexTag(uint tag) => new PexTag(tag);

        public static bool operator ==(PexTag left, PexTag right) => left.Equals(right);

        public static bool operator !=(PexTag left, PexTag right) => !(left == right);

        public static PexTag FromUInt32(uint tag) => new PexTag(tag);

        public uint ToUInt32() => Value;

        public bool Equals(PexTag other) => Value == other.Value;

        public override bool Equals(object obj)
        {
            if (obj is PexTag)
            {
                return Equals((PexTag) obj);
            }

            // For any other object, Value.Equals(obj) is used, so a boxed uint with the same value
            // counts as equal, but a boxed int does not.
            return Value.Equals(obj);
        }

        public override int GetHashCode() => Value.GetHashCode();
    }
}
