/*
 * Fetches a managed identity token for a resource by sending a GET to the endpoint named in
 * MSI_ENDPOINT, with the MSI_SECRET value as the Secret header, and parses the JSON reply into an
 * MSIToken.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Quabelix.TeamsConnectorAutoScale
{
    // Gets a token for the function app's user-assigned identity from the App Service token endpoint,
    // the one the management credentials use too (MSI_ENDPOINT, MSI_SECRET, api-version 2017-09-01).
    public class ConnectorAPIAuthImpl : IConnectorAPIAuth
    {
        public async Task<MSIToken> AuthenticateAsync(string resource, string clientid, ILogger logger, HttpClient client)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("MSI_ENDPOINT") +
                $"?resource={Uri.EscapeDataString(resource)}&api-version=2017-09-01&clientid={Uri.EscapeDataString(clientid)}");
            request.Headers.Add("Secret", Environment.GetEnvironmentVariable("MSI_SECRET"));

            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                // The body is read before the status check so that a failed reply can be logged
                // with its text. EnsureSuccessStatusCode then throws HttpRequestException, which
                // ConnectorAPIClient.SendAsync catches and turns into a null result.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogError($"Can't get a token for {resource}: {(int)response.StatusCode} {body}");
                }

                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<MSIToken>(body);
            }
        }
    }
}
