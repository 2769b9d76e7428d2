using System.Runtime.Serialization;

namespace Quabelix.Azure.KeyVault
{
    // The values are the type segments of Key Vault object identifiers, e.g. https://v.vault.azure.net/secrets/name
    public enum KeyVaultObjectType
    {
        [EnumMember(Value = "keys")]
        Key,

        [EnumMember(Value = "secrets")]
        Secret,

        [EnumMember(Value = "certificates")]
        Certificate
    }
}
