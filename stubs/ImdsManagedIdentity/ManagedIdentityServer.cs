// Stand-in for the managed-identity token endpoint of the instance metadata service (IMDS):
// GET /metadata/identity/oauth2/token?api-version=...&resource=...[&client_id=...] with the header
// "Metadata: true" answers a token for the resource, issued to the given user-assigned identity or
// to the system-assigned one; requests without the header or a resource get 400.
using System;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.ManagedIdentity
{
    public sealed class ManagedIdentityServer : IDisposable
    {
        public const string TokenPath = "/metadata/identity/oauth2/token";
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly LoopbackHttpServer server;

        public ManagedIdentityServer(int port = 0)
        {
            server = new LoopbackHttpServer(Handle, port);
        }

        public Uri TokenEndpointUri => new Uri(server.BaseUri, TokenPath);

        public void Dispose() => server.Dispose();

        private static StubResponse Handle(StubRequest request)
        {
            if (request.Method != "GET" || request.Path != TokenPath)
            {
                return StubResponse.Text(404, "Not found");
            }

            if (request.Header("Metadata") != "true")
            {
                return Error("invalid_request", "Required metadata header not specified");
            }

            string resource = request.QueryValue("resource");
            if (string.IsNullOrEmpty(request.QueryValue("api-version")) || string.IsNullOrEmpty(resource))
            {
                return Error("invalid_request", "api-version and resource are required");
            }

            // Without client_id the token and the response name the literal system-assigned, where
            // IMDS gives the identity's own client id; object_id and msi_res_id are not read.
            string clientId = request.QueryValue("client_id") ?? "system-assigned";
            DateTimeOffset expiresOn = DateTimeOffset.UtcNow + TokenLifetime;
            return StubResponse.Json(200, new JObject
            {
                ["access_token"] = StubToken.Issue(resource, clientId, expiresOn),
                ["client_id"] = clientId,
                ["expires_in"] = ((int)TokenLifetime.TotalSeconds).ToString(),
                ["expires_on"] = expiresOn.ToUnixTimeSeconds().ToString(),
                ["resource"] = resource,
                ["token_type"] = "Bearer"
            });
        }

        private static StubResponse Error(string error, string description)
            => StubResponse.Json(400, new JObject { ["error"] = error, ["error_description"] = description });
    }
}
