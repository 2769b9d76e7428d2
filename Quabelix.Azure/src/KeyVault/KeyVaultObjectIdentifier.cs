/*
 * Splits a Key Vault object URI into vault URI, object type, name and optional version. Both Parse
 * overloads end in the Uri version; the string overload only converts its input and rewraps format
 * errors. The type segment is mapped through KeyVaultObjectTypeUtil. Any path shape other than
 * type/name or type/name/version is rejected with ArgumentException.
 */
using System;
using System.Globalization;

namespace Quabelix.Azure.KeyVault
{
    public sealed class KeyVaultObjectIdentifier
    {
        /// <summary>
        /// Only Parse creates instances, so every instance has passed its checks.
        /// </summary>
        private KeyVaultObjectIdentifier(Uri objectIdentifier, Uri vaultUri, KeyVaultObjectType objectType, string objectName, string? objectVersion)
        {
            ObjectIdentifier = objectIdentifier;
            VaultUri = vaultUri;
            ObjectType = objectType;
            ObjectName = objectName;
            ObjectVersion = objectVersion;
        }

        public Uri ObjectIdentifier { get; }

        public Uri VaultUri { get; }

        public KeyVaultObjectType ObjectType { get; }

        public string ObjectName { get; }

        public string? ObjectVersion { get; }

        // Example secret identifier:
        // https://MyClient.vault.azure.net/secrets/SuperSecret/8e1delbef0gd40b8788895dbec502241
        public static KeyVaultObjectIdentifier Parse(string objectIdentifier)
        {
            if (objectIdentifier == null)
            {
                throw new ArgumentNullException(nameof(objectIdentifier));
            }

            Uri objectIdentifierUri;
            try
            {
                // A relative or malformed string throws UriFormatException. It is rewrapped as
                // ArgumentException, so both overloads fail with the same exception family.
                objectIdentifierUri = new Uri(objectIdentifier);
            }
            catch (UriFormatException e)
            {
                throw new ArgumentException("Invalid Key Vault Object Identifier", nameof(objectIdentifier), e);
            }

            return Parse(objectIdentifierUri);
        }

        public static KeyVaultObjectIdentifier Parse(Uri objectIdentifier)
        {
            // Some example segments:
            // [0] .. root ..             /
            // [1] .. type ..             secrets/
            // [2] .. object name ..      SuperSecret/
            // [3] .. object version ..   09f47c18c68a42f88885159ae185e0bd
            if (objectIdentifier == null)
            {
                throw new ArgumentNullException(nameof(objectIdentifier));
            }

            if (objectIdentifier.Segments.Length != 3 && objectIdentifier.Segments.Length != 4)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Invalid ObjectIdentifier: {0}. Bad number of segments: {1}", objectIdentifier, objectIdentifier.Segments.Length));
            }

            // The type segment is compared case-sensitively against the EnumMember values of
            // KeyVaultObjectType.
            var typeAsString = objectIdentifier.Segments[1].Trim('/');

            var type = KeyVaultObjectTypeUtil.GetKeyVaultObjectTypeFromStringRepresentation(typeAsString);
            if (!type.HasValue)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Unknown object type '{0}' in Key Vault Object Identifier '{1}'", typeAsString, objectIdentifier));
            }

            // Trimming removes the trailing slash, so 'Name/' becomes 'Name'. A 3-segment URI that
            // ends in a slash still yields just the name.
            var name = objectIdentifier.Segments[2].Trim('/');
            // A trailing slash on the version, as in 'abc/', is dropped. In the 3-segment case
            // ObjectVersion is null.
            var version = objectIdentifier.Segments.Length == 4 ? objectIdentifier.Segments[3].TrimEnd('/') : null;

            var vaultUri = new Uri(objectIdentifier.GetLeftPart(UriPartial.Authority), UriKind.Absolute);

            return new KeyVaultObjectIdentifier(objectIdentifier, vaultUri, type.Value, name, version);
        }
    }
}
