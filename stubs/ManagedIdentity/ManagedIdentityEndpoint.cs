// Stand-in for the App Service managed identity token endpoint (MSI_ENDPOINT, api-version 2017-09-01)
// that 032's management credentials and connector API client ask for tokens. Loopback only.
// GET /msi/token?resource=..&api-version=2017-09-01[&clientid=..] with the header "Secret" = the
// secret it was started with answers a new random bearer token for that resource, valid for an hour.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.ManagedIdentity
{
    public sealed class ManagedIdentityEndpoint : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string secret;

        public ManagedIdentityEndpoint(int port, string secret)
        {
            this.secret = secret;
            Endpoint = $"http://127.0.0.1:{port}/msi/token";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/msi/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        // What MSI_ENDPOINT is set to.
        public string Endpoint { get; }

        public void Dispose() => listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return;
            }

            var query = context.Request.QueryString;
            int status = 200;
            JObject answer;
            if (context.Request.Headers["Secret"] != secret)
            {
                status = 401;
                answer = new JObject { ["error"] = "wrong or missing Secret header" };
            }
            else if (string.IsNullOrEmpty(query["resource"]) || query["api-version"] != "2017-09-01")
            {
                status = 400;
                answer = new JObject { ["error"] = "resource and api-version=2017-09-01 are required" };
            }
            else
            {
                var bytes = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(bytes);
                }

                answer = new JObject
                {
                    ["access_token"] = Convert.ToBase64String(bytes),
                    ["expires_on"] = DateTimeOffset.UtcNow.AddHours(1).ToString("MM/dd/yyyy hh:mm:ss tt zzz", System.Globalization.CultureInfo.InvariantCulture),
                    ["resource"] = query["resource"],
                    ["token_type"] = "Bearer",
                };
            }

            var body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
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
