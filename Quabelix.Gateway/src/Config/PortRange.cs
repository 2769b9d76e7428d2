/*
 * Immutable minimum and maximum port pair with value equality over both bounds, shared by Equals,
 * the operators and the hash code. The bounds are stored as given, with no ordering check.
 */
using System;

using Quabelix.Util;

namespace Quabelix.Gateway.Config
{
    public sealed class PortRange : IEquatable<PortRange>
    {
        public PortRange(int portMin, int portMax)
        {
            PortMin = portMin;
            PortMax = portMax;
        }

        public int PortMin { get; }
        public int PortMax { get; }

        #region Overrides

        public static bool operator ==(PortRange left, PortRange right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(PortRange left, PortRange right)
        {
            return !(left == right);
        }

        public bool Equals(PortRange other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return PortMin == other.PortMin && PortMax == other.PortMax;
        }

        public override bool Equals(object obj)
        {
            // A null or non-PortRange argument becomes null through as, so this returns false.
            return Equals(obj as PortRange);
        }

        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(PortMin, PortMax);
        }

        #endregion Overrides
    }
}
