/*
 * Key Vault authentication by Azure AD client secret, whose credential factory turns the stored
 * tenant, client and secret values into a Quabelix ClientSecretCredential.
 */
using Azure.Core;
using Azure.Identity;
using Quabelix.Azure.Core;
using Quabelix.Azure.Identity;
using System;
using System.Net.Http;

namespace Quabelix.Azure.KeyVault
{
    public sealed partial class KeyVaultClientSecretAuthentication : KeyVaultTokenCredentialAuthentication
    {
        /// <summary>
        /// The cast assumes the instance is a KeyVaultClientSecretAuthentication, which holds when
        /// the base calls back with itself. The name is fully qualified because the imported
        /// Azure.Identity namespace has a class with the same name.
        /// DangerousDisableAuthorityValidation is inverted to become the credential's
        /// validateAuthority flag.
        /// </summary>
        private static TokenCredential CreateTokenCredential(KeyVaultTokenCredentialAuthentication auth, TokenCredentialOptions tokenCredentialOptions)
        {
            var clientAuth = (KeyVaultClientSecretAuthentication)auth;
            return new Quabelix.Azure.Identity.ClientSecretCredential(clientAuth.TenantId, clientAuth.ClientId, clientAuth.ClientSecret, tokenCredentialOptions,
                clientAuth.AzureAdAuthorityDiscoveryEndpoint, !clientAuth.DangerousDisableAuthorityValidation);
        }

        public string TenantId { get; }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public Uri? AzureAdAuthorityDiscoveryEndpoint { get; }

        public bool DangerousDisableAuthorityValidation { get; }
    }
}
