/*
 * Builds the client-secret form of Key Vault authentication. The constructor hands the base class
 * ClientSecret, a factory for fresh TokenCredentialOptions, CreateTokenCredential, the authority,
 * the retry options and an optional HTTP handler. It keeps the tenant, client, secret, discovery
 * endpoint and validation switch as properties.
 */
using Azure.Identity;
using Quabelix.Azure.Core;
using System;
using System.Net.Http;

namespace Quabelix.Azure.KeyVault
{
    public sealed partial class KeyVaultClientSecretAuthentication
    {
        public KeyVaultClientSecretAuthentication(string tenantId, string clientId, string clientSecret, Uri azureAdAuthority,
            RetryOptions? retryOptions = null, Uri? azureAdAuthorityDiscoveryEndpoint = null, bool dangerousDisableAuthorityValidation = false,
            HttpMessageHandler? httpMessageHandler = null)
            : base(KeyVaultAuthenticationMethod.ClientSecret, () => new TokenCredentialOptions(), CreateTokenCredential,
                  azureAdAuthority, retryOptions, httpMessageHandler)
        {
            TenantId = tenantId;
            ClientId = clientId;
            ClientSecret = clientSecret;
            AzureAdAuthorityDiscoveryEndpoint = azureAdAuthorityDiscoveryEndpoint;
            DangerousDisableAuthorityValidation = dangerousDisableAuthorityValidation;
        }
    }
}
