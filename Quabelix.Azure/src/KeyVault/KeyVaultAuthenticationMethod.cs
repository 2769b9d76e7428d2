/*
 * Lists Key Vault authentication choices; Undefined, being zero, is the default.
 */
namespace Quabelix.Azure.KeyVault
{
    public enum KeyVaultAuthenticationMethod
    {
        Undefined,
        TokenCredential,
        ClientSecret,
        ImdsManagedIdentity
    }
}
