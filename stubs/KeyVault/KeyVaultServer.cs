// Stand-in for Azure Key Vault holding managed storage SAS definitions, over HTTPS. A request
// without a valid bearer token for the vault's resource gets 401 with the challenge
//   WWW-Authenticate: Bearer authorization="<authority>", resource="<resource>"
// GET /secrets/<account>-<definition>[/<version>] answers the definition's secret: a new account SAS
// for the storage account's blob service (all permissions, valid one hour), signed with the account
// key, as Key Vault issues one from the account key it manages. Unknown secrets get 404.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Azure.Storage;
using Azure.Storage.Sas;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.KeyVault
{
    public sealed class KeyVaultServer : IDisposable
    {
        private static readonly TimeSpan SasValidity = TimeSpan.FromHours(1);

        private readonly StorageSharedKeyCredential storageAccount;
        private readonly IDictionary<string, string> secretVersions;
        private readonly string authority;
        private readonly string resource;
        private readonly LoopbackHttpServer server;

        /// <param name="authority">The sign-in authority named in the challenge, e.g. https://127.0.0.1:17444/tenant.</param>
        /// <param name="resource">The resource tokens must be issued for.</param>
        public KeyVaultServer(string storageAccountName, string storageAccountKey, IEnumerable<string> sasDefinitionNames, string authority,
            X509Certificate2 certificate, int port = 0, string resource = "https://127.0.0.1")
        {
            storageAccount = new StorageSharedKeyCredential(storageAccountName, storageAccountKey);
            secretVersions = sasDefinitionNames.ToDictionary(name => $"{storageAccountName}-{name}", _ => Guid.NewGuid().ToString("N"));
            this.authority = authority;
            this.resource = resource;
            server = new LoopbackHttpServer(Handle, port, certificate);
        }

        public Uri VaultUri => server.BaseUri;

        /// <summary>The secret identifier of a SAS definition, as the blob clients are configured with.</summary>
        public Uri SecretIdentifier(string sasDefinitionName) => new Uri(server.BaseUri, $"/secrets/{storageAccount.AccountName}-{sasDefinitionName}");

        public void Dispose() => server.Dispose();

        private StubResponse Handle(StubRequest request)
        {
            string authorization = request.Header("Authorization");
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !StubToken.IsValid(authorization.Substring(7), resource))
            {
                var challenge = Error(401, "Unauthorized", "AKV10000: Request is missing a Bearer or PoP token.");
                challenge.Headers["WWW-Authenticate"] = $"Bearer authorization=\"{authority}\", resource=\"{resource}\"";
                return challenge;
            }

            string[] segments = request.Path.Trim('/').Split('/');
            if (request.Method != "GET" || segments[0] != "secrets" || segments.Length < 2 || segments.Length > 3)
            {
                return Error(400, "BadParameter", "Only GET /secrets/<name>[/<version>] is served.");
            }

            if (!secretVersions.TryGetValue(segments[1], out string version) || (segments.Length == 3 && segments[2] != version))
            {
                return Error(404, "SecretNotFound", $"A secret with (name/id) {segments[1]} was not found in this key vault.");
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            var sas = new AccountSasBuilder
            {
                Services = AccountSasServices.Blobs,
                ResourceTypes = AccountSasResourceTypes.All,
                Protocol = SasProtocol.HttpsAndHttp,
                ExpiresOn = now + SasValidity
            };
            sas.SetPermissions(AccountSasPermissions.All);
            return StubResponse.Json(200, new JObject
            {
                ["value"] = sas.ToSasQueryParameters(storageAccount).ToString(),
                ["id"] = new Uri(server.BaseUri, $"/secrets/{segments[1]}/{version}").AbsoluteUri,
                ["contentType"] = "application/vnd.ms-sastoken-storage",
                ["managed"] = true,
                ["attributes"] = new JObject { ["enabled"] = true, ["created"] = now.ToUnixTimeSeconds(), ["updated"] = now.ToUnixTimeSeconds() }
            });
        }

        private static StubResponse Error(int status, string code, string message)
            => StubResponse.Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
    }
}
