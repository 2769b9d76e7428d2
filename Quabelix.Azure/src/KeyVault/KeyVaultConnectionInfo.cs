/*
 * Bundles what is needed to reach one Key Vault: its URL, the authentication to use, and optional
 * retry options and HTTP handler. KeyVaultSecretClientFactory applies these retry and handler
 * settings to the SecretClient itself, separately from any held by the authentication.
 */
using Quabelix.Azure.Core;
using System;
using System.Net.Http;

namespace Quabelix.Azure.KeyVault
{
    public class KeyVaultConnectionInfo
    {
        public KeyVaultConnectionInfo(Uri keyVaultUrl, KeyVaultAuthentication authentication, RetryOptions? retryOptions = null,
            HttpMessageHandler? httpMessageHandler = null)
        {
            // URL and authentication are required. Retry options and handler may be null, which
            // leaves SDK defaults in place.
            KeyVaultUrl = keyVaultUrl ?? throw new ArgumentNullException(nameof(keyVaultUrl));
            Authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
            RetryOptions = retryOptions;
            HttpMessageHandler = httpMessageHandler;
        }

        public Uri KeyVaultUrl { get; }

        public KeyVaultAuthentication Authentication { get; }

        public RetryOptions? RetryOptions { get; }

        public HttpMessageHandler? HttpMessageHandler { get; }
    }
}
