/*
 * Describes blob access through a SAS token stored as a Key Vault secret, with Key Vault reached
 * by an Azure AD client secret or an IMDS managed identity. ValidateConfig checks the unrendered
 * text of required settings at startup; GetBlobServiceAuthentication renders them for a log event,
 * repeats the checks on the rendered values, parses the URLs and builds the authentication object
 * for the chosen method. The Key Vault client and the blob client share one set of retry options.
 */
using System;
using System.Net.Http;
using Quabelix.Azure.KeyVault;
using NLog;
using NLog.Config;
using Quabelix.Azure.Storage;

namespace Quabelix.NLog.Extensions.AzureStorage.Config
{
    [NLogConfigurationItem]
    public class BlobServiceKeyVaultManagedStorageSasDefinitionConfig : BlobServiceConnectionConfig
    {
        /// <summary>
        /// Undefined means AuthMethod was never set; the default branches of both ValidateConfig
        /// and GetBlobServiceAuthentication reject it.
        /// </summary>
        private KeyVaultAuthenticationMethod authMethod = KeyVaultAuthenticationMethod.Undefined;

        [RequiredParameter]
        public global::NLog.Layouts.SimpleLayout BlobServiceUrl { get; set; }

        [RequiredParameter]
        public global::NLog.Layouts.SimpleLayout SasTokenSecretIdentifier { get; set; }

        public global::NLog.Layouts.SimpleLayout AzureAdAuthority { get; set; }

        public global::NLog.Layouts.SimpleLayout AzureAdInstanceDiscoveryMetadataEndpoint { get; set; }

        // NLog doesn't automatically handle enums, so we convert string to enum mannually
        [RequiredParameter]
        public string AuthMethod
        {
            // Returns null while unset, matching an absent setting.
            get => (authMethod == KeyVaultAuthenticationMethod.Undefined) ? null : authMethod.ToString();
            // Enum.Parse is case-sensitive here: "ImdsManagedIdentity" parses,
            // "imdsmanagedidentity" throws ArgumentException, and null throws
            // ArgumentNullException. A numeric string parses to that number even if no member has
            // it, and then hits the default branches.
            set => authMethod = (KeyVaultAuthenticationMethod)Enum.Parse(typeof(KeyVaultAuthenticationMethod), value);
        }

        /// <summary>
        /// Passed only to KeyVaultClientSecretAuthentication; the managed identity path ignores it.
        /// </summary>
        public bool DangerousDisableAuthorityValidation { get; set; }

        /// <summary>
        /// TenantId and ClientSecret are used only for ClientSecret, ClientId by both methods, and
        /// ImdsTokenEndpointUri only by managed identity.
        /// </summary>
        public global::NLog.Layouts.SimpleLayout TenantId { get; set; }
        public global::NLog.Layouts.SimpleLayout ClientId { get; set; }
        public global::NLog.Layouts.SimpleLayout ClientSecret { get; set; }
        public global::NLog.Layouts.SimpleLayout ImdsTokenEndpointUri { get; set; }

        // Setup retry behavior. Defaults unless specified specified otherwise in NLog config.
        public RetryOptionsConfig RetryOptions { get; } = new RetryOptionsConfig();

        /// <summary>
        /// Only OriginalText, the unrendered layout, is checked; a layout that renders empty passes
        /// here and fails in GetBlobServiceAuthentication.
        /// </summary>
        public override void ValidateConfig()
        {
            // Check input arguments and validate them.
            if (BlobServiceUrl is null || string.IsNullOrEmpty(BlobServiceUrl.OriginalText))
            {
                throw new NLogConfigurationException("Missing blob service URL for Key Vault authentication");
            }

            if (SasTokenSecretIdentifier is null || string.IsNullOrEmpty(SasTokenSecretIdentifier.OriginalText))
            {
                throw new NLogConfigurationException("Missing SAS token secret identifier for Key Vault authentication");
            }

            // Validate auth info based on auth method
            switch (authMethod)
            {
                // All four of authority, tenant, client ID and secret are required for this
                // method.
                case KeyVaultAuthenticationMethod.ClientSecret:
                    if (AzureAdAuthority is null || string.IsNullOrEmpty(AzureAdAuthority.OriginalText))
                    {
                        throw new NLogConfigurationException("Missing AAD authority for ClientSecret Key Vault authentication");
                    }

                    if (TenantId is null || string.IsNullOrEmpty(TenantId.OriginalText))
                    {
                        throw new NLogConfigurationException("Missing tenant ID for ClientSecret Key Vault authentication.");
                    }

                    if (ClientId is null || string.IsNullOrEmpty(ClientId.OriginalText))
                    {
                        throw new NLogConfigurationException("Missing client ID for ClientSecret Key Vault authentication.");
                    }

                    if (ClientSecret is null || string.IsNullOrEmpty(ClientSecret.OriginalText))
                    {
                        throw new NLogConfigurationException("Missing client secret for ClientSecret Key Vault authentication.");
                    }

                    break;

                // Needs nothing more; client ID and token endpoint are optional for managed
                // identity.
                case KeyVaultAuthenticationMethod.ImdsManagedIdentity:
                    break;

                // Also reached for Undefined, so an unset AuthMethod fails at initialization.
                default:
                    throw new NLogConfigurationException("Unsupported Key Vault authentication");
            }
        }

        public override BlobServiceAuthentication GetBlobServiceAuthentication(LogEventInfo logEventInfo)
        {
            // Get parameter values
            var blobServiceUrl = BlobServiceUrl?.Render(logEventInfo);
            // The null-conditional render yields null for an unset layout, which the checks below
            // treat like an empty value.
            var sasTokenSecretIdentifier = SasTokenSecretIdentifier?.Render(logEventInfo);
            var azureAdAuthority = AzureAdAuthority?.Render(logEventInfo);
            var azureAdInstanceDiscoveryMetadataEndpoint = AzureAdInstanceDiscoveryMetadataEndpoint?.Render(logEventInfo);

            // Built from this element's own RetryOptions, not from the one on
            // BlobServiceConnectionInfo.
            var retryOptions = RetryOptions.GetRetryOptions();

            // Repeated on rendered values because a layout may render empty for this event.
            if (string.IsNullOrEmpty(blobServiceUrl))
            {
                throw new NLogConfigurationException("Missing blob service URL for Key Vault authentication");
            }

            if (string.IsNullOrEmpty(sasTokenSecretIdentifier))
            {
                throw new NLogConfigurationException("Missing SAS token secret identifier for Key Vault authentication");
            }

            // new Uri throws UriFormatException for a malformed or relative URL; it is not turned
            // into an NLogConfigurationException.
            var blobServiceUri = new Uri(blobServiceUrl);
            // An empty authority becomes null, which the ClientSecret branch rejects and the
            // managed identity branch never reads.
            var azureAdAuthorityUri = string.IsNullOrEmpty(azureAdAuthority) ? null : new Uri(azureAdAuthority);
            var azureAdInstanceDiscoveryMetadataEndpointUri = string.IsNullOrEmpty(azureAdInstanceDiscoveryMetadataEndpoint) ? null : new Uri(azureAdInstanceDiscoveryMetadataEndpoint);

            HttpMessageHandler blobClientHttpMessageHandler = null;
            HttpMessageHandler keyVaultClientHttpMessageHandler = null;
            // Two separate handlers, one for the blob client and one for the Key Vault client,
            // each accepting any server certificate.
            if (DangerousDisableHttpsVerificationForTesting)
            {
                blobClientHttpMessageHandler = new HttpClientHandler
                {
                    // Disable certificate validation altogether. DON'T USE THIS WITH PRODUCTION SERVICES
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) => true
                };

                keyVaultClientHttpMessageHandler = new HttpClientHandler
                {
                    // Disable certificate validation altogether. DON'T USE THIS WITH PRODUCTION SERVICES
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, sslPolicyErrors) => true
                };
            }

            // Create auth info config based on auth method
            switch (authMethod)
            {
                case KeyVaultAuthenticationMethod.ClientSecret:
                    var tenantId = TenantId?.Render(logEventInfo);
                    var clientId = ClientId?.Render(logEventInfo);
                    var clientSecret = ClientSecret?.Render(logEventInfo);

                    // Checked on the parsed Uri, since an empty authority string was already
                    // turned into null above.
                    if (azureAdAuthorityUri == null)
                    {
                        throw new NLogConfigurationException("Missing AAD authority for ClientSecret Key Vault authentication");
                    }

                    if (string.IsNullOrEmpty(tenantId))
                    {
                        throw new NLogConfigurationException("Missing tenant ID for ClientSecret Key Vault authentication");
                    }

                    if (string.IsNullOrEmpty(clientId))
                    {
                        throw new NLogConfigurationException("Missing client ID for ClientSecret Key Vault authentication");
                    }

                    if (string.IsNullOrEmpty(clientSecret))
                    {
                        throw new NLogConfigurationException("Missing client secret for ClientSecret Key Vault authentication");
                    }

                    // The same retryOptions go to both the Key Vault authentication and the blob
                    // authentication.
                    return new BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
                            blobServiceUri,
                            sasTokenSecretIdentifier,
                            new KeyVaultClientSecretAuthentication(
                                tenantId,
                                clientId,
                                clientSecret,
                                azureAdAuthorityUri,
                                retryOptions,
                                azureAdInstanceDiscoveryMetadataEndpointUri,
                                DangerousDisableAuthorityValidation,
                                keyVaultClientHttpMessageHandler
                            ),
                            retryOptions,
                            blobClientHttpMessageHandler
                        );

                case KeyVaultAuthenticationMethod.ImdsManagedIdentity:
                    // Reuses the clientId variable declared in the previous case, which a switch
                    // allows; it stays null when unset, with no required check.
                    clientId = ClientId?.Render(logEventInfo);
                    var imdsTokenEndpointUri = ImdsTokenEndpointUri?.Render(logEventInfo);
                    // An empty endpoint becomes a null Uri, passed on as such.
                    var imdsTokenEndpoinUriObject = string.IsNullOrEmpty(imdsTokenEndpointUri) ? null : new Uri(imdsTokenEndpointUri);

                    return new BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
                            blobServiceUri,
                            sasTokenSecretIdentifier,
                            new KeyVaultImdsManagedIdentityAuthentication(
                                clientId,
                                imdsTokenEndpoinUriObject,
                                retryOptions,
                                keyVaultClientHttpMessageHandler
                            ),
                            retryOptions,
                            blobClientHttpMessageHandler
                        );

                default:
                    // Covers Undefined and any parsed value outside the two supported members.
                    throw new NLogConfigurationException("Unsupported Key Vault authentication");
            }
        }
    }
}
