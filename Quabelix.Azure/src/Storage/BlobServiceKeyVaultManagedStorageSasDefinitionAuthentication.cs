/*
 * Blob service authentication whose SAS token is read from a Key Vault secret. It is described by
 * the blob endpoint, the Key Vault connection and the secret's object name. Four public
 * constructors accept that information in different shapes, and all chain into one private
 * constructor that takes the connection and name as a tuple. Null checks run inside the
 * constructor initializers through PassThroughNonNull, because no statement can run before a
 * chained constructor call. Arguments are evaluated left to right, so the blob endpoint is always
 * the first value checked.
 */
using Quabelix.Azure.Core;
using Quabelix.Azure.KeyVault;
using System;
using System.Net.Http;

namespace Quabelix.Azure.Storage
{
    public class BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication : BlobServiceAuthentication
    {
        private static (KeyVaultConnectionInfo KeyVaultConnectionInfo, string SasTokenSecretObjectName) ArgsFromSecretIdentifier(
            Uri sasTokenSecretIdentifier,
            KeyVaultAuthentication keyVaultAuthentication,
            RetryOptions? keyVaultClientRetryOptions,
            HttpMessageHandler? keyVaultClientHttpMessageHandler)
        {
            var keyVaultObjectIdentifier = KeyVaultObjectIdentifier.Parse(sasTokenSecretIdentifier);
            var keyVaultConnectionInfo = new KeyVaultConnectionInfo(keyVaultObjectIdentifier.VaultUri, keyVaultAuthentication,
                keyVaultClientRetryOptions, keyVaultClientHttpMessageHandler);

            return (keyVaultConnectionInfo, keyVaultObjectIdentifier.ObjectName);
        }

        /// <summary>
        /// Returns its argument unchanged. When the argument is null it throws
        /// ArgumentNullException with the caller's parameter name, which lets the check be used as
        /// an expression.
        /// </summary>
        private static T PassThroughNonNull<T>(T arg, string paramName) where T : class
        {
            _ = arg ?? throw new ArgumentNullException(paramName);
            return arg;
        }

        /// <summary>
        /// Ready-made connection info and secret name are packed into the tuple as they are.
        /// </summary>
        public BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
            Uri storageAccountBlobEndpointUri,
            KeyVaultConnectionInfo keyVaultConnectionInfo,
            string sasTokenSecretObjectName)
            : this(
                  PassThroughNonNull(storageAccountBlobEndpointUri, nameof(storageAccountBlobEndpointUri)),
                  (
                      PassThroughNonNull(keyVaultConnectionInfo, nameof(keyVaultConnectionInfo)),
                      PassThroughNonNull(sasTokenSecretObjectName, nameof(sasTokenSecretObjectName))
                  )
              )
        { }

        /// <summary>
        /// Builds the Key Vault connection from the URL, the authentication and the optional client
        /// settings. Checking here first means a null authentication is reported as
        /// keyVaultAuthentication, not under KeyVaultConnectionInfo's own parameter name.
        /// </summary>
        public BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
            Uri storageAccountBlobEndpointUri,
            Uri keyVaultUrl,
            KeyVaultAuthentication keyVaultAuthentication,
            string sasTokenSecretObjectName,
            RetryOptions? keyVaultClientRetryOptions = null,
            HttpMessageHandler? keyVaultClientHttpMessageHandler = null)
            : this(
                  PassThroughNonNull(storageAccountBlobEndpointUri, nameof(storageAccountBlobEndpointUri)),
                  new KeyVaultConnectionInfo(PassThroughNonNull(keyVaultUrl, nameof(keyVaultUrl)),
                      PassThroughNonNull(keyVaultAuthentication, nameof(keyVaultAuthentication)),
                      keyVaultClientRetryOptions, keyVaultClientHttpMessageHandler),
                  PassThroughNonNull(sasTokenSecretObjectName, nameof(sasTokenSecretObjectName))
              )
        { }

        /// <summary>
        /// Takes the full secret identifier and derives the vault URL and secret name through
        /// ArgsFromSecretIdentifier. Any version in the identifier is not kept.
        /// </summary>
        public BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
            Uri storageAccountBlobEndpointUri,
            Uri sasTokenSecretIdentifier,
            KeyVaultAuthentication keyVaultAuthentication,
            RetryOptions? keyVaultClientRetryOptions = null,
            HttpMessageHandler? keyVaultClientHttpMessageHandler = null)
            : this(
                  PassThroughNonNull(storageAccountBlobEndpointUri, nameof(storageAccountBlobEndpointUri)),
                  ArgsFromSecretIdentifier(PassThroughNonNull(sasTokenSecretIdentifier, nameof(sasTokenSecretIdentifier)),
                      PassThroughNonNull(keyVaultAuthentication, nameof(keyVaultAuthentication)),
                      keyVaultClientRetryOptions, keyVaultClientHttpMessageHandler)
              )
        { }

        /// <summary>
        /// The string identifier is turned into a Uri before delegating. A malformed or relative
        /// string therefore surfaces as UriFormatException here, instead of the ArgumentException
        /// that KeyVaultObjectIdentifier.Parse(string) raises.
        /// </summary>
        public BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(Uri storageAccountBlobEndpointUri,
            string sasTokenSecretIdentifier,
            KeyVaultAuthentication keyVaultAuthentication,
            RetryOptions? keyVaultClientRetryOptions = null,
            HttpMessageHandler? keyVaultClientHttpMessageHandler = null)
            : this(
                  PassThroughNonNull(storageAccountBlobEndpointUri, nameof(storageAccountBlobEndpointUri)),
                  new Uri(PassThroughNonNull(sasTokenSecretIdentifier, nameof(sasTokenSecretIdentifier))),
                  PassThroughNonNull(keyVaultAuthentication, nameof(keyVaultAuthentication)),
                  keyVaultClientRetryOptions, keyVaultClientHttpMessageHandler
              )
        { }

        /// <summary>
        /// The single place where state is assigned. Each public constructor has already
        /// null-checked the endpoint, connection info and secret name before reaching it.
        /// </summary>
        private BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(
            Uri storageAccountBlobEndpointUri,
            (KeyVaultConnectionInfo KeyVaultConnectionInfo, string SasTokenSecretObjectName) keyVaultArgs)
            : base(BlobServiceAuthenticationMethod.KeyVaultManagedStorageSasDefinition)
        {
            StorageAccountBlobEndpointUri = storageAccountBlobEndpointUri;
            KeyVaultConnectionInfo = keyVaultArgs.KeyVaultConnectionInfo;
            SasTokenSecretObjectName = keyVaultArgs.SasTokenSecretObjectName;
        }

        public Uri StorageAccountBlobEndpointUri { get; }

        public KeyVaultConnectionInfo KeyVaultConnectionInfo { get; }

        public string SasTokenSecretObjectName { get; }
    }
}
