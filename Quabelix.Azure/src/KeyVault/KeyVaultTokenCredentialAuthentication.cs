/*
 * Key Vault authentication that produces an Azure.Core TokenCredential from two delegates. One
 * creates a fresh TokenCredentialOptions; the other turns the prepared options into a credential.
 * GetTokenCredential runs the first, overlays the base class's authority host, HTTP handler and
 * retry settings, and then calls the second with this instance, so subclasses can cast it back and
 * read their own properties. Create wraps a caller's typed delegates for any credential type under
 * the TokenCredential method.
 */
using Azure.Core;
using Azure.Identity;
using Quabelix.Azure.Core;
using System;
using System.Net.Http;
using RetryOptions = Quabelix.Azure.Core.RetryOptions;

namespace Quabelix.Azure.KeyVault
{
    public class KeyVaultTokenCredentialAuthentication : KeyVaultAuthentication
    {
        /// <summary>
        /// Called once per GetTokenCredential, so each credential gets its own options object for
        /// the overlays to change.
        /// </summary>
        private readonly Func<TokenCredentialOptions> createOptions;
        private readonly Func<KeyVaultTokenCredentialAuthentication, TokenCredentialOptions, TokenCredential> createTokenCredential;

        /// <summary>
        /// Protected so that only subclasses supply the method and the delegates. Outside callers
        /// go through Create.
        /// </summary>
        protected KeyVaultTokenCredentialAuthentication(KeyVaultAuthenticationMethod authenticationMethod,
                                                        Func<TokenCredentialOptions> createOptions,
                                                        Func<KeyVaultTokenCredentialAuthentication, TokenCredentialOptions, TokenCredential> createTokenCredential,
                                                        Uri? azureAdAuthority = null, RetryOptions? retryOptions = null, HttpMessageHandler? httpMessageHandler = null)
            : base(authenticationMethod, azureAdAuthority, retryOptions, httpMessageHandler)
        {
            this.createOptions = createOptions;
            this.createTokenCredential = createTokenCredential;
        }

        /// <summary>
        /// The cast to TOptions holds because the options passed back are the ones createOptions
        /// returned. The authentication instance is ignored.
        /// </summary>
        public static KeyVaultTokenCredentialAuthentication Create<TOptions, TCredential>(
            Func<TOptions> createOptions,
            Func<TOptions, TCredential> createTokenCredential,
            Uri? azureAdAuthority = null, RetryOptions? retryOptions = null, HttpMessageHandler? httpMessageHandler = null)
            where TOptions : TokenCredentialOptions where TCredential: TokenCredential
            => new KeyVaultTokenCredentialAuthentication(KeyVaultAuthenticationMethod.TokenCredential,
                createOptions,
                (_, options) => createTokenCredential((TOptions)options),
                azureAdAuthority,
                retryOptions, httpMessageHandler);

        public TokenCredential GetTokenCredential()
        {
            var tokenCredentialOptions = createOptions();

            // Only non-null settings overwrite what createOptions produced. For example, a null
            // AzureAdAuthority keeps the options' own AuthorityHost.
            if (AzureAdAuthority != null)
            {
                tokenCredentialOptions.AuthorityHost = AzureAdAuthority;
            }

            if (HttpMessageHandler != null)
            {
                tokenCredentialOptions.Transport = new global::Azure.Core.Pipeline.HttpClientTransport(HttpMessageHandler);
            }

            if (RetryOptions != null)
            {
                // Each value is copied from the Quabelix RetryOptions into the options' Azure.Core
                // retry settings. The using alias above resolves the clash between the two
                // RetryOptions names.
                tokenCredentialOptions.Retry.MaxRetries = RetryOptions.MaxRetries;
                tokenCredentialOptions.Retry.Delay = RetryOptions.Delay;
                tokenCredentialOptions.Retry.MaxDelay = RetryOptions.MaxDelay;
                tokenCredentialOptions.Retry.Mode = RetryOptions.Mode;
                tokenCredentialOptions.Retry.NetworkTimeout = RetryOptions.NetworkTimeout;
            }

            return createTokenCredential(this, tokenCredentialOptions);
        }
    }
}
