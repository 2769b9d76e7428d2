/*
 * Creates BlobServiceClient instances from a BlobServiceClientConfig. It pins the Blob API
 * version, applies the optional transport and retry settings, and then branches on the
 * authentication subtype. A connection string goes directly to the SDK. The Key Vault SAS variant
 * gets a SecretClient from the injected factory and a pipeline policy built from it. That Key
 * Vault client takes its retry and handler settings from the authentication's
 * KeyVaultConnectionInfo, not from the blob config.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Quabelix.Azure.Core;
using Quabelix.Azure.KeyVault;
using System;

namespace Quabelix.Azure.Storage
{
    public class BlobServiceClientFactory : IBlobServiceClientFactory
    {
        /// <summary>
        /// Used only on the Key Vault SAS path.
        /// </summary>
        private readonly IKeyVaultSecretClientFactory keyVaultSecretClientFactory;

        public BlobServiceClientFactory(IKeyVaultSecretClientFactory keyVaultSecretClientFactory)
        {
            this.keyVaultSecretClientFactory = keyVaultSecretClientFactory;
        }

        public BlobServiceClient GetBlobServiceClient(BlobServiceClientConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // The API version is fixed to 2020-04-08.
            var blobClientOptions = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2020_04_08);
            if (config.HttpMessageHandler != null)
            {
                blobClientOptions.Transport = new global::Azure.Core.Pipeline.HttpClientTransport(config.HttpMessageHandler);
            }

            if (config.RetryOptions != null)
            {
                blobClientOptions.Retry.MaxRetries = config.RetryOptions.MaxRetries;
                blobClientOptions.Retry.Delay = config.RetryOptions.Delay;
                blobClientOptions.Retry.MaxDelay = config.RetryOptions.MaxDelay;
                blobClientOptions.Retry.Mode = config.RetryOptions.Mode;
                blobClientOptions.Retry.NetworkTimeout = config.RetryOptions.NetworkTimeout;
            }

            switch (config.Authentication)
            {
                case BlobServiceConnectionStringAuthentication connectionStringAuth:
                    {
                        // The connection string supplies the endpoint itself, so the factory
                        // passes no separate URI.
                        return new BlobServiceClient(connectionStringAuth.ConnectionString, blobClientOptions);
                    }

                case BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication keyVaultMangedStorageSasDefinitionAuth:
                    {
                        var secretClient = keyVaultSecretClientFactory.GetSecretClient(keyVaultMangedStorageSasDefinitionAuth.KeyVaultConnectionInfo);
                        // PerRetry places the policy after the retry policy, so it runs on every
                        // attempt, retries included, and not just once per operation.
                        blobClientOptions.AddPolicy(new KeyVaultManagedStorageSasDefinitionAuthenticationPolicy(secretClient, keyVaultMangedStorageSasDefinitionAuth.SasTokenSecretObjectName), global::Azure.Core.HttpPipelinePosition.PerRetry);
                        // Only the endpoint and the options carrying the added policy are given
                        // here; no credential object is passed.
                        return new BlobServiceClient(keyVaultMangedStorageSasDefinitionAuth.StorageAccountBlobEndpointUri, blobClientOptions);
                    }

                // Any other BlobServiceAuthentication subclass is rejected.
                default:
                    throw new ArgumentException("Unknown or unsupported authentication", nameof(config));
            }
        }
    }
}
