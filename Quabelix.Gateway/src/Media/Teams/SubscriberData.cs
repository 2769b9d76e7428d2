/*
 * An immutable key for one video subscription: the stream index, the tag and an optional VSR
 * entry. Two instances are equal when all three match, so it can key dictionaries and sets.
 */
using System;
using Quabelix.Gateway.Media.Pmx;

namespace Quabelix.Gateway.Media.Teams
{
    public readonly struct SubscriberData : IEquatable<SubscriberData>
    {
        public SubscriberData(int streamIdx, PexTag tag, VsrEntry vsrEntry)
        {
            VsrEntry  = vsrEntry;
            StreamIdx = streamIdx;
            Tag       = tag;
        }

        public VsrEntry VsrEntry { get; }
        public int      StreamIdx { get; }
        public PexTag   Tag { get; }

        public static bool operator ==(SubscriberData left, SubscriberData right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SubscriberData left, SubscriberData right)
        {
            return !(left == right);
        }

        public bool Equals(SubscriberData other)
        {
            // The VSR entry is compared with ==, and the tag is compared through PexTag.Equals,
            // which compares its uint values.
            return VsrEntry == other.VsrEntry && StreamIdx == other.StreamIdx && Tag.Equals(other.Tag);
        }

        public override bool Equals(object obj)
        {
            return obj is SubscriberData other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null VsrEntry contributes 0. Multiplying by 397 and XOR-ing in each field
                // mixes them, and unchecked lets the multiplication wrap around instead of
                // throwing on overflow.
                var hashCode = (VsrEntry != null ? VsrEntry.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ StreamIdx;
                hashCode = (hashCode * 397) ^ Tag.GetHashCode();
                return hashCode;
            }
        }
    }
}
