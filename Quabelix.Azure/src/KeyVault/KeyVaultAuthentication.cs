/*
 * Base type for the settings shared by every Key Vault authentication variant: the method used, an
 * optional Azure AD authority host, and optional retry options and HTTP handler, which
 * KeyVaultTokenCredentialAuthentication applies to its token credential options. All values are
 * fixed at construction.
 */
using Quabelix.Azure.Core;
using System;
using System.Net.Http;

namespace Quabelix.Azure.KeyVault
{
    public abstract class KeyVaultAuthentication
    {
        protected KeyVaultAuthentication(KeyVaultAuthenticationMethod authenticationMethod, Uri? azureAdAuthority = null,
            RetryOptions? retryOptions = null, HttpMessageHandler? httpMessageHandler = null)
        {
            AuthenticationMethod = authenticationMethod;
            AzureAdAuthority = azureAdAuthority;
            RetryOptions = retryOptions;
            HttpMessageHandler = httpMessageHandler;
        }

        public KeyVaultAuthenticationMethod AuthenticationMethod { get; }

        public Uri? AzureAdAuthority { get; }

        public RetryOptions? RetryOptions { get; }

        public HttpMessageHandler? HttpMessageHandler { get; }
    }
}
