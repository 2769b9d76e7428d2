/*
 * Immutable identity of one call party, compared by type, ID and display name together, with
 * equality operators and hash code matching that comparison. It can be built from a Microsoft
 * Graph Identity, which carries no type, so the caller supplies one.
 */
using Microsoft.Graph;
using Quabelix.Util;
using System;

namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
	public sealed class Identity : IEquatable<Identity>
	{
		public Identity(IdentityType type, string id, string displayName)
		{
			Type = type;
			Id = id;
			DisplayName = displayName;
		}

		public IdentityType Type { get; }
		public string Id { get; }
		public string DisplayName { get; }

		public static bool operator ==(Identity left, Identity right)
		{
			// Two null operands compare equal, and a null left side equals only a null right side.
			if (ReferenceEquals(left, null))
			{
				return ReferenceEquals(right, null);
			}

			return left.Equals(right);
		}

		public static bool operator !=(Identity left, Identity right) => !(left == right);

		public static Identity FromMicrosoftGraphIdentity(IdentityType type, Microsoft.Graph.Identity identity)
		{
			if (identity == null)
			{
				return null;
			}

			return new Identity(type, identity.Id, identity.DisplayName);
		}

		public bool Equals(Identity other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return Type == other.Type && Id == other.Id && DisplayName == other.DisplayName;
		}

		public override bool Equals(object obj) => Equals(obj as Identity);

		public override int GetHashCode() => DefaultHashCodeBuilder.Hash(Type, Id, DisplayName);
	}
}
