/*
 * Writes to blobs with a SAS token issued by the Key Vault stub, once through the NLog append-blob
 * target and once through the crash-report blob uploader, then reads the result straight from
 * azurite. Each test instance starts its own Azure AD token, managed identity and Key Vault stub
 * servers, which share one self-signed certificate and are disposed after the test. The NLog test
 * reaches the vault either with a client secret or through the managed identity endpoint. The
 * uploader test pairs good and bad secrets and SAS definition names with the expected outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using NLog;
using Quabelix.Azure.KeyVault;
using Quabelix.Azure.Storage;
using Quabelix.CrashReport;
using Quabelix.Logging;
using Quabelix.Stubs.AzureAdToken;
using Quabelix.Stubs.KeyVault;
using Quabelix.Stubs.LoopbackHttp;
using Quabelix.Stubs.ManagedIdentity;
using Xunit;

namespace Quabelix.Tests
{
    // Job 18: blob access authorised by a Key Vault managed storage SAS definition (025), the vault
    // reached with a client secret or a managed identity; Key Vault and the token endpoints are the
    // stand-ins, the blob service is azurite.
    [Collection("NLog configuration")] // NLog's item factory is global: configs are not loaded side by side
    public class AzureKeyVaultTests : IDisposable
    {
        /// <summary>
        /// Read-back uses this connection string directly, so the check does not depend on the
        /// vault path under test.
        /// </summary>
        private const string Azurite = "UseDevelopmentStorage=true";
        private const string ClientId = "9f3c1d2e-5b7a-4c21-8e0f-3a6b2d4c8e11"; // the sign-in library takes GUID client ids only
        /// <summary>
        /// Blob endpoint given to the SAS definition; it is the same azurite account,
        /// devstoreaccount1, that the read-back connection string reaches.
        /// </summary>
        private const string BlobService = "http://127.0.0.1:10000/devstoreaccount1";
        /// <summary>
        /// Account key handed to the vault stub together with the account name devstoreaccount1 and
        /// the SAS definition name logs.
        /// </summary>
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        /// <summary>
        /// Static and lazy: one self-signed certificate is made on first use and shared by every
        /// test instance and by both the token and vault stubs.
        /// </summary>
        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(SelfSignedCertificate.Create);

        /// <summary>
        /// The token stub knows one client, ClientId with the secret s3cret; the wrong-secret case
        /// relies on it refusing any other secret.
        /// </summary>
        private readonly AzureAdTokenServer azureAd = new AzureAdTokenServer(new Dictionary<string, string> { [ClientId] = "s3cret" }, Certificate.Value);
        private readonly ManagedIdentityServer managedIdentity = new ManagedIdentityServer();
        private readonly KeyVaultServer keyVault;

        public AzureKeyVaultTests()
        {
            // Built here rather than in a field initializer because it needs
            // azureAd.AuthorityHost, and C# field initializers cannot read other instance fields;
            // the authority is that host plus /tenant1, matching tenantId in the tests.
            keyVault = new KeyVaultServer("devstoreaccount1", AccountKey, new[] { "logs" }, new Uri(azureAd.AuthorityHost, "/tenant1").AbsoluteUri, Certificate.Value);
        }

        /// <summary>
        /// Stubs are disposed in the reverse order of creation.
        /// </summary>
        public void Dispose()
        {
            keyVault.Dispose();
            managedIdentity.Dispose();
            azureAd.Dispose();
        }

        [Theory]
        [InlineData("ClientSecret")]
        [InlineData("ImdsManagedIdentity")]
        public void AppendBlobTargetWritesThroughAKeyVaultSasDefinition(string authMethod)
        {
            // A fresh container per run keeps theory cases and reruns from reading each other's
            // blobs.
            string container = "kvlogs-" + Guid.NewGuid().ToString("N");
            // The client-secret variant points sign-in at the token stub and its
            // instance-discovery endpoint and turns off authority validation; the managed identity
            // variant needs only the stub's token endpoint and a client id.
            string auth = authMethod == "ClientSecret"
                ? $@"azureAdAuthority=""{azureAd.AuthorityHost}"" azureAdInstanceDiscoveryMetadataEndpoint=""{azureAd.InstanceDiscoveryUri}"" tenantId=""tenant1"" clientId=""{ClientId}"" clientSecret=""s3cret"" dangerousDisableAuthorityValidation=""true"""
                : $@"imdsTokenEndpointUri=""{managedIdentity.TokenEndpointUri}"" clientId=""gateway-identity""";
            // ${{message}} is the interpolated-string escape for NLog's ${message}, so the blob
            // holds only the message text, with no newline.
            LogFactory factory = AzureStorageTargetTests.LoadConfig($@"
    <target xsi:type=""PexAzureStorageAppendBlob"" name=""t"" containerName=""{container}"" blobName=""gateway.log"" layout=""${{message}}"">
      <azureBlobStorageConnectionInfo>
        <keyVaultManagedStorageSasDefinition blobServiceUrl=""{BlobService}"" sasTokenSecretIdentifier=""{keyVault.SecretIdentifier("logs")}""
          authMethod=""{authMethod}"" {auth} dangerousDisableHttpsVerificationForTesting=""true"" />
      </azureBlobStorageConnectionInfo>
    </target>");

            // Shutdown after Flush closes the target, so the append has completed before the blob
            // is read back.
            factory.GetLogger("x").Info("through the vault");
            factory.Flush();
            factory.Shutdown();

            string text = new BlobServiceClient(Azurite).GetBlobContainerClient(container).GetBlobClient("gateway.log").DownloadContent().Value.Content.ToString();
            Assert.Equal("through the vault", text);
        }

        [Theory]
        [InlineData("s3cret", "logs", true)]
        [InlineData("wrong", "logs", false)] // the token endpoint refuses the secret
        [InlineData("s3cret", "other", false)] // the vault has no such SAS definition
        public async Task CrashUploadNeedsTheClientSecretAndTheSasDefinition(string clientSecret, string sasDefinition, bool uploaded)
        {
            string container = "kvcrash-" + Guid.NewGuid().ToString("N");
            // The temp file ends in .exception, the one extension the uploader is given below, so
            // UploadAsync takes it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exception");
            File.WriteAllText(file, "{}");
            // Accepts any server certificate, so HTTPS calls to the stubs pass with the
            // self-signed certificate; the handler goes to both the vault sign-in and the SAS
            // authentication.
            var noVerify = new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true };
            // The vault stub has a SAS definition named logs but none named other; clientSecret
            // goes to the token stub, which accepts only s3cret.
            var config = new BlobServiceClientConfig(new BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(new Uri(BlobService), keyVault.SecretIdentifier(sasDefinition),
                new KeyVaultClientSecretAuthentication("tenant1", ClientId, clientSecret, azureAd.AuthorityHost, null, azureAd.InstanceDiscoveryUri, true, noVerify), null, noVerify));
            var fileSystem = new FileSystem();
            var uploader = new AzureBlobUploader(Quabelix.Logging.NullLogger.Instance, fileSystem.FileStream, new BlobServiceClientFactory(new KeyVaultSecretClientFactory()), new[] { ".exception" }, config, container, "node1");

            // A faulted or canceled upload maps to false and a completed one to its own result, so
            // all three cases compare against one bool.
            try
            {
                // A refused sign-in is no storage error: it leaves the uploader as an exception.
                Assert.Equal(uploaded, await uploader.UploadAsync(file).ContinueWith(upload => upload.Status == TaskStatus.RanToCompletion && upload.Result));
            }
            finally
            {
                File.Delete(file);
            }

            BlobContainerClient blobs = new BlobServiceClient(Azurite).GetBlobContainerClient(container);
            // A failed upload can leave the container uncreated, so the count falls back to 0 when
            // it does not exist.
            Assert.Equal(uploaded ? 1 : 0, blobs.Exists().Value ? blobs.GetBlobs().Count() : 0);
        }
    }
}
