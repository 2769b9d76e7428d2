/*
 * Names the two ways a Blob service client is authenticated.
 */
namespace Quabelix.Azure.Storage
{
    public enum BlobServiceAuthenticationMethod
    {
        ConnectionString,
        KeyVaultManagedStorageSasDefinition
    }
}
