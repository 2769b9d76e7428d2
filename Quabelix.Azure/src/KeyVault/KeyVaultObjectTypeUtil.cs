/*
 * Converts between KeyVaultObjectType values and the strings in their EnumMember attributes by
 * reflection, and returns null where no attributed field matches.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Quabelix.Azure.KeyVault
{
    public static class KeyVaultObjectTypeUtil
    {
        public static string? GetStringRepresentation(this KeyVaultObjectType keyVaultObjectType)
        {
            // A value with no named field, such as an undefined number, makes GetField return
            // null. A field without the attribute also yields null.
            var fi = typeof(KeyVaultObjectType).GetField(keyVaultObjectType.ToString());
            var attribute = fi?.GetCustomAttributes(typeof(EnumMemberAttribute), false).Cast<EnumMemberAttribute>().FirstOrDefault();
            return attribute?.Value;
        }

        public static KeyVaultObjectType? GetKeyVaultObjectTypeFromStringRepresentation(string keyVaultObjectTypeString)
        {
            // Scans the fields in reflection order and takes the first whose EnumMember value
            // equals the input ordinally.
            var field = typeof(KeyVaultObjectType).GetFields().FirstOrDefault(x =>
            {
                var attributes = x.GetCustomAttributes(typeof(EnumMemberAttribute), false).Cast<EnumMemberAttribute>();
                return attributes.Any(attr => string.Equals(attr.Value, keyVaultObjectTypeString, StringComparison.Ordinal));
            });
            return (KeyVaultObjectType?)field?.GetValue(null);
        }
    }
}
