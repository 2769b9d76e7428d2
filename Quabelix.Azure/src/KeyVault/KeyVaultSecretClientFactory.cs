/*
 * Builds a Key Vault SecretClient from a KeyVaultConnectionInfo. It pins the service API version
 * and, when given, replaces the HTTP transport and retry settings. Only token-credential
 * authentications are accepted. The credential comes from the authentication's GetTokenCredential,
 * which is called anew for each client, so clients never share a credential instance built here.
 */
using Azure.Security.KeyVault.Secrets;
using Quabelix.Azure.Core;
using System;

namespace Quabelix.Azure.KeyVault
{
    public class KeyVaultSecretClientFactory : IKeyVaultSecretClientFactory
    {
        public SecretClient GetSecretClient(KeyVaultConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException(nameof(connectionInfo));
            }

            // The API version is fixed to 7.1 instead of the library default.
            var options = new SecretClientOptions(SecretClientOptions.ServiceVersion.V7_1);
            if (connectionInfo.HttpMessageHandler != null)
            {
                // Wrapping the given handler routes every request this client makes through it.
                options.Transport = new global::Azure.Core.Pipeline.HttpClientTransport(connectionInfo.HttpMessageHandler);
            }

            if (connectionInfo.RetryOptions != null)
            {
                // Each retry field is copied only when RetryOptions is given; otherwise the SDK
                // defaults remain.
                options.Retry.MaxRetries = connectionInfo.RetryOptions.MaxRetries;
                options.Retry.Delay = connectionInfo.RetryOptions.Delay;
                options.Retry.MaxDelay = connectionInfo.RetryOptions.MaxDelay;
                options.Retry.Mode = connectionInfo.RetryOptions.Mode;
                options.Retry.NetworkTimeout = connectionInfo.RetryOptions.NetworkTimeout;
            }

            switch (connectionInfo.Authentication)
            {
                case KeyVaultTokenCredentialAuthentication tokenCredentialAuth:
                    {
                        return new SecretClient(connectionInfo.KeyVaultUrl, tokenCredentialAuth.GetTokenCredential(), options);
                    }

                // Any other KeyVaultAuthentication subclass ends here.
                default:
                    throw new ArgumentException("Unknown or unsupported authentication", nameof(connectionInfo));
            }
        }
    }
}
