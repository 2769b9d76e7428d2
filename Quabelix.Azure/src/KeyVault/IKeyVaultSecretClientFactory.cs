/*
 * Declares how callers get a Key Vault SecretClient from connection info.
 */
using Azure.Security.KeyVault.Secrets;

namespace Quabelix.Azure.KeyVault
{
    public interface IKeyVaultSecretClientFactory
    {
        SecretClient GetSecretClient(KeyVaultConnectionInfo connectionInfo);
    }
}
