// Stand-in for the Azure AD sign-in of applications with a client secret, over HTTPS (the sign-in
// library takes https authorities only):
//   GET  /common/discovery/instance                     instance discovery metadata naming this host
//   GET  /{tenant}/v2.0/.well-known/openid-configuration the tenant's endpoints
//   POST /{tenant}/oauth2/v2.0/token                    grant_type=client_credentials with client_id,
//        client_secret and scope "<resource>/.default": a token for the resource if the secret is the
//        one registered for the client, else 401 invalid_client.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.AzureAdToken
{
    public sealed class AzureAdTokenServer : IDisposable
    {
        public const string InstanceDiscoveryPath = "/common/discovery/instance";
        private const string DefaultScopeSuffix = "/.default";
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly IDictionary<string, string> clientSecrets;
        private readonly LoopbackHttpServer server;

        /// <param name="clientSecrets">The registered applications: client id to client secret.</param>
        public AzureAdTokenServer(IDictionary<string, string> clientSecrets, X509Certificate2 certificate, int port = 0)
        {
            this.clientSecrets = clientSecrets;
            server = new LoopbackHttpServer(Handle, port, certificate);
        }

        /// <summary>The authority host, e.g. https://127.0.0.1:17444/ (the tenant follows it).</summary>
        public Uri AuthorityHost => new Uri(server.BaseUri, "/");

        public Uri InstanceDiscoveryUri => new Uri(server.BaseUri, InstanceDiscoveryPath);

        public void Dispose() => server.Dispose();

        private StubResponse Handle(StubRequest request)
        {
            string[] segments = request.Path.Trim('/').Split('/');
            if (request.Method == "GET" && request.Path == InstanceDiscoveryPath)
            {
                return InstanceDiscovery();
            }

            // Any first path segment is taken as the tenant, so every tenant name gets endpoints
            // built from it, where Azure AD refuses a tenant it does not know.
            if (request.Method == "GET" && request.Path == $"/{segments[0]}/v2.0/.well-known/openid-configuration")
            {
                string tenant = new Uri(server.BaseUri, "/" + segments[0]).AbsoluteUri;
                return StubResponse.Json(200, new JObject
                {
                    ["token_endpoint"] = tenant + "/oauth2/v2.0/token",
                    ["authorization_endpoint"] = tenant + "/oauth2/v2.0/authorize",
                    ["issuer"] = tenant + "/v2.0"
                });
            }

            if (request.Method == "POST" && request.Path == $"/{segments[0]}/oauth2/v2.0/token")
            {
                return Token(StubRequest.ParseForm(request.BodyText));
            }

            return StubResponse.Text(404, "Not found");
        }

        private StubResponse InstanceDiscovery()
        {
            // Hosts without the port: the sign-in library puts the preferred one in place of the authority's host.
            string host = server.BaseUri.Host;
            return StubResponse.Json(200, new JObject
            {
                ["tenant_discovery_endpoint"] = new Uri(server.BaseUri, "/common/v2.0/.well-known/openid-configuration").AbsoluteUri,
                ["api-version"] = "1.1",
                ["metadata"] = new JArray(new JObject
                {
                    ["preferred_network"] = host,
                    ["preferred_cache"] = host,
                    ["aliases"] = new JArray(host)
                })
            });
        }

        private StubResponse Token(IDictionary<string, string> form)
        {
            // A client_assertion is not read, so a certificate-credential request gets 401
            // invalid_client here, where Azure AD accepts it for a registered certificate.
            form.TryGetValue("grant_type", out string grantType);
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_secret", out string clientSecret);
            form.TryGetValue("scope", out string scope);
            if (grantType != "client_credentials")
            {
                return Error(400, "unsupported_grant_type", "Only client_credentials is supported.");
            }

            if (clientId == null || !clientSecrets.TryGetValue(clientId, out string registered) || registered != clientSecret)
            {
                return Error(401, "invalid_client", "Invalid client secret provided.");
            }

            if (scope == null || !scope.EndsWith(DefaultScopeSuffix, StringComparison.Ordinal))
            {
                return Error(400, "invalid_scope", "The scope must be <resource>/.default.");
            }

            string resource = scope.Substring(0, scope.Length - DefaultScopeSuffix.Length);
            return StubResponse.Json(200, new JObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["ext_expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["access_token"] = StubToken.Issue(resource, clientId, DateTimeOffset.UtcNow + TokenLifetime)
            });
        }

        private static StubResponse Error(int status, string error, string description)
            => StubResponse.Json(status, new JObject { ["error"] = error, ["error_description"] = description });
    }
}
