/*
 * Immutable pair of an internal port and a public port with value equality. Equals, the == and !=
 * operators and the hash code all compare or combine both ports, so two separate instances with
 * the same ports count as the same mapping, for example as dictionary keys or set members.
 */
using System;

using Quabelix.Util;

namespace Quabelix.Gateway.Config
{
    public sealed class PortMapping : IEquatable<PortMapping>
    {
        public PortMapping(int internalPort, int publicPort)
        {
            InternalPort = internalPort;
            PublicPort = publicPort;
        }

        public int InternalPort { get; }
        public int PublicPort { get; }

        #region Overrides

        public static bool operator ==(PortMapping left, PortMapping right)
        {
            // Two null operands are equal; a null left with a non-null right is unequal, and
            // Equals is never called on null.
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(PortMapping left, PortMapping right)
        {
            return !(left == right);
        }

        public bool Equals(PortMapping other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return InternalPort == other.InternalPort && PublicPort == other.PublicPort;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PortMapping);
        }

        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(InternalPort, PublicPort);
        }

        #endregion Overrides
    }
}
