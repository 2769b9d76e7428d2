// Stand-in for the cloud sign-in service, on 127.0.0.1 over HTTPS: a plain token service for the client
// credentials grant (POST /{tenant}/oauth2/token) issuing RS256-signed JWTs, the OpenID metadata
// document the project's inbound token check fetches (GET /v1/.well-known/OpenIdConfiguration) and its
// signing keys (GET /keys). Tokens carry the requested resource as audience, the tenant of the path as
// "tid" and the client as "appid"; they are signed with the server certificate's key.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace SignInStandIn
{
    public sealed class SignInService : IDisposable
    {
        private readonly int port;
        private readonly X509Certificate2 certificate;
        private readonly string issuer;
        private readonly string keyId;
        private LoopbackHttpServer server;

        public SignInService(int port, string issuer, X509Certificate2 certificate)
        {
            this.port = port;
            this.certificate = certificate;
            this.issuer = issuer;
            keyId = certificate.Thumbprint;
        }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            server = new LoopbackHttpServer(Handle, port, certificate);
            BaseUrl = server.BaseUri.ToString().TrimEnd('/');
        }

        public void Dispose() => server?.Dispose();

        private StubResponse Handle(StubRequest request)
        {
            var (status, json) = Answer(request.Method, request.Path.TrimEnd('/'), request.BodyText);
            return StubResponse.Json((int)status, json);
        }

        private (HttpStatusCode, JObject) Answer(string method, string path, string body)
        {
            string[] segments = path.Trim('/').Split('/');

            if (method == "GET" && path.Equals("/v1/.well-known/OpenIdConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                return (HttpStatusCode.OK, new JObject
                {
                    ["issuer"] = issuer,
                    ["token_endpoint"] = BaseUrl + "/common/oauth2/token",
                    ["jwks_uri"] = BaseUrl + "/keys",
                    ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                });
            }

            if (method == "GET" && path == "/keys")
            {
                RSAParameters key = certificate.GetRSAPublicKey().ExportParameters(false);
                return (HttpStatusCode.OK, new JObject
                {
                    ["keys"] = new JArray(new JObject
                    {
                        ["kty"] = "RSA",
                        ["use"] = "sig",
                        ["kid"] = keyId,
                        ["n"] = Base64Url(key.Modulus),
                        ["e"] = Base64Url(key.Exponent),
                    }),
                });
            }

            if (method == "POST" && segments.Length == 3 && segments[1] == "oauth2" && segments[2] == "token")
            {
                return IssueToken(segments[0], StubRequest.ParseForm(body));
            }

            return (HttpStatusCode.NotFound, Error("not_found", "No such endpoint: " + method + " " + path));
        }

        private (HttpStatusCode, JObject) IssueToken(string tenant, IDictionary<string, string> form)
        {
            form.TryGetValue("grant_type", out string grantType);
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_secret", out string clientSecret);
            form.TryGetValue("resource", out string resource);

            // Only the client credentials grant is served here; the real sign-in service also
            // accepts other grants, such as authorization code and refresh token.
            if (grantType != "client_credentials")
            {
                return (HttpStatusCode.BadRequest, Error("unsupported_grant_type", "Only client_credentials is served"));
            }

            // Any non-empty client id and secret are accepted, and the tenant taken from the path
            // is never looked up, whereas the real service verifies the credentials and the tenant
            // before issuing a token.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
            {
                return (HttpStatusCode.Unauthorized, Error("invalid_client", "Client id and secret are required"));
            }

            if (string.IsNullOrEmpty(resource))
            {
                return (HttpStatusCode.BadRequest, Error("invalid_resource", "A resource is required"));
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            const int lifetime = 3600;
            string token = CreateToken(new JObject
            {
                ["aud"] = resource,
                ["iss"] = issuer,
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + lifetime,
                ["appid"] = clientId,
                ["tid"] = tenant,
            });

            return (HttpStatusCode.OK, new JObject
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = lifetime.ToString(),
                ["ext_expires_in"] = lifetime.ToString(),
                ["expires_on"] = (now + lifetime).ToString(),
                ["not_before"] = now.ToString(),
                ["resource"] = resource,
                ["access_token"] = token,
            });
        }

        private string CreateToken(JObject claims)
        {
            var header = new JObject { ["typ"] = "JWT", ["alg"] = "RS256", ["kid"] = keyId };
            string signed = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." +
                            Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            byte[] signature = certificate.GetRSAPrivateKey().SignData(
                Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return signed + "." + Base64Url(signature);
        }

        private static JObject Error(string error, string description) =>
            new JObject { ["error"] = error, ["error_description"] = description };

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
