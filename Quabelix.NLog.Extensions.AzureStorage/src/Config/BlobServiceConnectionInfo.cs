/*
 * Holds the target's connection settings. Both ArrayParameter properties return the same list, so
 * whichever element kind the config uses lands in one list, and GetConnectionConfig requires
 * exactly one entry. GetBlobServiceClientConfig combines that entry's authentication, the retry
 * options and, when the testing flag is set, a handler that accepts any server certificate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using NLog;
using NLog.Config;
using Quabelix.Azure.Core;
using Quabelix.Azure.Storage;

namespace Quabelix.NLog.Extensions.AzureStorage.Config
{
    [NLogConfigurationItem]
    public class BlobServiceConnectionInfo
    {
        /// <summary>
        /// Shared backing list for both ArrayParameter properties; the element type added decides
        /// the authentication kind.
        /// </summary>
        private readonly IList<BlobServiceConnectionConfig> configList = new List<BlobServiceConnectionConfig>();

        [ArrayParameter(typeof(BlobServiceConnectionStringConfig), "connectionString")]
        public IList<BlobServiceConnectionConfig> ConnectionString { get => configList; }

        [ArrayParameter(typeof(BlobServiceKeyVaultManagedStorageSasDefinitionConfig), "keyVaultManagedStorageSasDefinition")]
        public IList<BlobServiceConnectionConfig> KeyVaultManagedStorageSasDefinition { get => configList; }

        public RetryOptionsConfig RetryOptions { get; } = new RetryOptionsConfig();

        public void ValidateConfig()
        {
            // Called only for its exceptions; the returned config is discarded.
            GetConnectionConfig();
        }

        public BlobServiceClientConfig GetBlobServiceClientConfig(LogEventInfo logEventInfo)
        {
            var connectionConfig = GetConnectionConfig();

            HttpMessageHandler httpMessageHandler = null;
            // Only the flag on the chosen connection element is consulted.
            if (connectionConfig.DangerousDisableHttpsVerificationForTesting)
            {
                httpMessageHandler = new HttpClientHandler
                {
                    // Disable certificate validation altogether. DON'T USE THIS WITH PRODUCTION SERVICES
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) => true
                };
            }

            return new BlobServiceClientConfig(
                connectionConfig.GetBlobServiceAuthentication(logEventInfo),
                RetryOptions.GetRetryOptions(),
                httpMessageHandler
            );
        }

        private BlobServiceConnectionConfig GetConnectionConfig()
        {
            // Example: no element gives a count of 0, and both a connectionString and a
            // keyVaultManagedStorageSasDefinition element give 2; either throws.
            if (configList.Count != 1)
            {
                throw new NLogConfigurationException(string.Format(CultureInfo.InvariantCulture, "Target must have AzureBlobStorageConnectionInfo element containing exactly one supported configuration element. Got {0} configuration elements.", configList.Count));
            }

            var config = configList[0];
            // Runs on every call, so building a client config revalidates the element.
            config.ValidateConfig();

            return config;
        }
    }
}
