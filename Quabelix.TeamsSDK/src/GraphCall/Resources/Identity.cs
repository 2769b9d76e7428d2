/*
 * Immutable identity of a call participant, given by type, id and display name, with equality over
 * all three fields. It can be built from a Microsoft Graph Identity together with a type the
 * caller chooses.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Graph.Communications.Client;
using Quabelix.Util;

namespace Quabelix.TeamsSDK.GraphCall.Resources
{
    [SuppressMessage("StyleCopPlus.StyleCopPlusRules", "CA1724::TypeNamesShouldNotMatchNamespaces", Justification = "Technical Debt")]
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
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (left is null)
            {
                // Two nulls are equal, and a null left side never calls Equals.
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(Identity left, Identity right) => !(left == right);

        public static Identity FromMicrosoftGraphIdentity(
            IdentityType type,
            Microsoft.Graph.Identity identity)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (identity == null)
            {
                // A null Graph identity maps to null rather than to an empty Identity.
                return null;
            }

            return new Identity(type, identity.Id, identity.DisplayName);
        }

        public bool Equals(Identity other)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (other is null)
            {
                return false;
            }

            // Id and DisplayName are compared ordinally and case-sensitively, so "Ann" and "ann"
            // are not equal.
            return ReferenceEquals(this, other)
                   || (Type == other.Type
                       && Id == other.Id
                       && DisplayName == other.DisplayName);
        }

        /// <summary>
        /// Any object that is not an Identity, and null, compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as Identity);

        /// <summary>
        /// Hashes the same three fields that Equals compares, so equal identities share a hash
        /// code.
        /// </summary>
        public override int GetHashCode() => DefaultHashCodeBuilder.Hash(Type, Id, DisplayName);
    }
}
