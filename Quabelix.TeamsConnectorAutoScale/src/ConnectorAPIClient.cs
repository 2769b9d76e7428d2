using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Quabelix.TeamsConnectorAutoScale
{
    // Talks to a connector node's health API (the gateway's /health routes: "properties" answers
    // node_status and number_of_calls, "status" takes the node status) with a token for the audience.
    public class ConnectorAPIClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string audience;
        private readonly string clientId;
        private readonly ILogger logger;
        private readonly IConnectorAPIAuth connectorAPIAuth;
        // The node's health API with {0} for the node's host name, e.g. http://{0}:8081/health (the gateway's lbHealthProbePort).
        private readonly string urlFormat = Environment.GetEnvironmentVariable("ConnectorAPIUrl");

        public ConnectorAPIClient(string audience, string clientId, ILogger logger, IConnectorAPIAuth connectorAPIAuth)
        {
            this.audience = audience;
            this.clientId = clientId;
            this.logger = logger;
            this.connectorAPIAuth = connectorAPIAuth;
        }

        // The node's number of calls, or null when it can't be asked.
        public async Task<int?> GetNumberOfCallsAsync(string node)
        {
            string properties = await SendAsync(HttpMethod.Get, node, "properties", null).ConfigureAwait(false);
            return properties == null ? (int?)null : JObject.Parse(properties).Value<int>("number_of_calls");
        }

        // Active, WaitingForTermination (takes no new calls) or Terminating.
        public async Task<bool> ChangeNodeStatusAsync(string node, string status)
        {
            return await SendAsync(HttpMethod.Put, node, "status", new JObject { ["status"] = status }.ToString()).ConfigureAwait(false) != null;
        }

        private async Task<string> SendAsync(HttpMethod method, string node, string route, string json)
        {
            var uri = string.Format(urlFormat, node) + "/" + route;
            try
            {
                MSIToken token = await connectorAPIAuth.AuthenticateAsync(audience, clientId, logger, httpClient).ConfigureAwait(false);
                var request = new HttpRequestMessage(method, uri);
                request.Headers.Authorization = new AuthenticationHeaderValue(token.TokenType, token.AccessToken);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        return body;
                    }

                    logger.LogError($"{method} {uri} answered {(int)response.StatusCode}");
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                logger.LogError($"{method} {uri} failed: {e.Message}");
            }

            return null;
        }
    }
}
