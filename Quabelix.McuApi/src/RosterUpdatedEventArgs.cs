using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Quabelix.Util;

namespace Quabelix.McuApi
{
    /// <summary>
    /// Equal when both hold the same tag for each participant, whatever the order.
    /// </summary>
    public sealed class RosterUpdatedEventArgs : EventArgs, IEquatable<RosterUpdatedEventArgs>
    {
        public RosterUpdatedEventArgs(IImmutableDictionary<string, uint> participantTags) => ParticipantTags = participantTags;

        public IImmutableDictionary<string, uint> ParticipantTags { get; }

        /// <summary>
        /// Null-safe: two nulls are equal, and null never equals an instance.
        /// </summary>
        public static bool operator ==(RosterUpdatedEventArgs left, RosterUpdatedEventArgs right) => (left is null) ? (right is null) : left.Equals(other: right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>True if the operands are unequal.</returns>
        public static bool operator !=(RosterUpdatedEventArgs left, RosterUpdatedEventArgs right) => !(left == right);

        public bool Equals(RosterUpdatedEventArgs other)
        {
            if (other is null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }

            // After the count check, finding every key of this map with the same value in the
            // other proves both maps match.
            if (this.ParticipantTags.Count != other.ParticipantTags.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, uint> kvp in this.ParticipantTags)
            {
                if (!other.ParticipantTags.TryGetValue(kvp.Key, out uint value))
                {
                    return false;
                }

                if (value != kvp.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj) => Equals(other: obj as RosterUpdatedEventArgs);

        public override int GetHashCode()
        {
            // Uses an order-independent hash to agree with Equals, which ignores entry order.
            return HashCodeUtil.GetHashCodeForUnorderedSequence(ParticipantTags);
        }
    }
}
