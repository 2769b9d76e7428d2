// Stand-in for the cloud sign-in service, on 127.0.0.1 over HTTPS: a plain token service for the client
// credentials grant (POST /{tenant}/oauth2/token) issuing RS256-signed JWTs, the OpenID metadata
// document the project's inbound token check fetches (GET /v1/.well-known/OpenIdConfiguration) and its
// signing keys (GET /keys). Tokens carry the requested resource as audience, the tenant of the path as
// "tid" and the client as "appid"; they are signed with the server certificate's key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignInStandIn
{
    public sealed class SignInService : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly string issuer;
        private readonly string keyId;
        private volatile bool stopped;

        public SignInService(int port, string issuer, X509Certificate2 certificate)
        {
            this.certificate = certificate;
            this.issuer = issuer;
            keyId = certificate.Thumbprint;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            listener.Start();
            BaseUrl = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (stopped)
                {
                    return;
                }

                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var (method, target, body) = ReadRequest(ssl);
                    var (status, json) = Handle(method, target, body);
                    byte[] content = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                    byte[] head = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 " + (int)status + " " + status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " +
                        content.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(content, 0, content.Length);
                    ssl.Flush();
                }
                catch (IOException)
                {
                }
                catch (AuthenticationException)
                {
                }
            }
        }

        private static (string method, string target, string body) ReadRequest(Stream stream)
        {
            string requestLine = ReadLine(stream);
            int length = 0;
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(line.Substring(colon + 1).Trim());
                }
            }

            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n == 0)
                {
                    throw new IOException("Connection closed inside the request body");
                }

                read += n;
            }

            string[] parts = requestLine.Split(' ');
            return (parts[0], parts.Length > 1 ? parts[1] : "/", Encoding.UTF8.GetString(body));
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new IOException("Connection closed inside the request head");
                }

                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            return line.ToString();
        }

        private (HttpStatusCode, JObject) Handle(string method, string target, string body)
        {
            string path = target.Split('?')[0].TrimEnd('/');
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
                return IssueToken(segments[0], ParseForm(body));
            }

            return (HttpStatusCode.NotFound, Error("not_found", "No such endpoint: " + method + " " + path));
        }

        private (HttpStatusCode, JObject) IssueToken(string tenant, IDictionary<string, string> form)
        {
            form.TryGetValue("grant_type", out string grantType);
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_secret", out string clientSecret);
            form.TryGetValue("resource", out string resource);

            if (grantType != "client_credentials")
            {
                return (HttpStatusCode.BadRequest, Error("unsupported_grant_type", "Only client_credentials is served"));
            }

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

        private static IDictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    form[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] =
                        Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }

            return form;
        }

        private static JObject Error(string error, string description) =>
            new JObject { ["error"] = error, ["error_description"] = description };

        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
