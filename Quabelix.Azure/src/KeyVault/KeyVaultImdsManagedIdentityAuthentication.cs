/*
 * Key Vault authentication through a managed identity, with an optional client ID and an optional
 * token endpoint URI. The base receives a plain TokenCredentialOptions factory together with
 * CreateTokenCredential. As a result, each GetTokenCredential call builds a new
 * ImdsManagedIdentityCredential from these two values and the prepared options.
 */
using Azure.Core;
using Azure.Identity;
using Quabelix.Azure.Core;
using Quabelix.Azure.Identity;
using System;
using System.Net.Http;
using RetryOptions = Quabelix.Azure.Core.RetryOptions;

namespace Quabelix.Azure.KeyVault
{
    public sealed class KeyVaultImdsManagedIdentityAuthentication : KeyVaultTokenCredentialAuthentication
    {
        /// <summary>
        /// The cast holds because the base calls back with its own instance.
        /// </summary>
        private static TokenCredential CreateTokenCredential(KeyVaultTokenCredentialAuthentication auth, TokenCredentialOptions tokenCredentialOptions)
        {
            var auth2 = (KeyVaultImdsManagedIdentityAuthentication)auth;
            return new ImdsManagedIdentityCredential(auth2.ClientId, tokenCredentialOptions, auth2.ImdsTokenEndpointUri);
        }

        /// <summary>
        /// No authority is passed to the base, so AzureAdAuthority stays null and the options keep
        /// their default authority host. A null clientId or endpoint is passed to the credential as
        /// it is.
        /// </summary>
        public KeyVaultImdsManagedIdentityAuthentication(string? clientId = null, Uri? imdsTokenEndpointUri = null,
            RetryOptions? retryOptions = null, HttpMessageHandler? httpMessageHandler = null)
            : base(KeyVaultAuthenticationMethod.ImdsManagedIdentity, () => new TokenCredentialOptions(), CreateTokenCredential,
                  retryOptions: retryOptions, httpMessageHandler: httpMessageHandler)
        {
            ClientId = clientId;
            ImdsTokenEndpointUri = imdsTokenEndpointUri;
        }

        public string? ClientId { get; }

        public Uri? ImdsTokenEndpointUri { get; }
    }
}
