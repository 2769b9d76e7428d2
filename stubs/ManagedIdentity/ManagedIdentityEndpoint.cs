// Stand-in for the App Service managed identity token endpoint (MSI_ENDPOINT, api-version 2017-09-01)
// that 032's management credentials and connector API client ask for tokens. Loopback only.
// GET /msi/token?resource=..&api-version=2017-09-01[&clientid=..] with the header "Secret" = the
// secret it was started with answers a new random bearer token for that resource, valid for an hour.
using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Stubs.ManagedIdentity
{
    public sealed class ManagedIdentityEndpoint : IDisposable
    {
        private readonly LoopbackHttpServer server;
        private readonly string secret;

        public ManagedIdentityEndpoint(int port, string secret)
        {
            this.secret = secret;
            server = new LoopbackHttpServer(OnRequest, port);
            Endpoint = server.BaseUri + "msi/token";
        }

        // What MSI_ENDPOINT is set to.
        public string Endpoint { get; }

        public void Dispose() => server.Dispose();

        private StubResponse OnRequest(StubRequest request)
        {
            if (!request.Path.StartsWith("/msi/", StringComparison.Ordinal))
            {
                return StubResponse.Text(404, "");
            }

            if (request.Header("Secret") != secret)
            {
                return StubResponse.Json(401, new JObject { ["error"] = "wrong or missing Secret header" });
            }

            if (string.IsNullOrEmpty(request.QueryValue("resource")) || request.QueryValue("api-version") != "2017-09-01")
            {
                return StubResponse.Json(400, new JObject { ["error"] = "resource and api-version=2017-09-01 are required" });
            }

            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return StubResponse.Json(200, new JObject
            {
                ["access_token"] = Convert.ToBase64String(bytes),
                ["expires_on"] = DateTimeOffset.UtcNow.AddHours(1).ToString("MM/dd/yyyy hh:mm:ss tt zzz", System.Globalization.CultureInfo.InvariantCulture),
                ["resource"] = request.QueryValue("resource"),
                ["token_type"] = "Bearer",
            });
        }

        public static void Main(string[] args)
        {
            // ManagedIdentity.exe [port] [secret]
            using (var endpoint = new ManagedIdentityEndpoint(args.Length > 0 ? int.Parse(args[0]) : 18081, args.Length > 1 ? args[1] : "secret"))
            {
                Console.WriteLine($"MSI_ENDPOINT={endpoint.Endpoint}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
