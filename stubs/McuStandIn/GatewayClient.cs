// Stand-in MCU: sends the gateway what a conferencing node sends it (POST JSON to
// /api/calling/command/v1/{incoming,ack,events}), presenting the node's certificate as a client
// certificate. HttpWebRequest is used because Mono's HttpClientHandler does not present one.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace McuStandIn
{
    public sealed class GatewayClient
    {
        private readonly Uri baseUri;
        private readonly X509Certificate2 clientCertificate;

        /// <param name="gatewayUri">e.g. https://127.0.0.1:9443/</param>
        public GatewayClient(string gatewayUri, X509Certificate2 clientCertificate)
        {
            baseUri = new Uri(gatewayUri.EndsWith("/", StringComparison.Ordinal) ? gatewayUri : gatewayUri + "/");
            this.clientCertificate = clientCertificate;
        }

        public Task<JObject> IncomingAsync(JObject incomingCall) => PostAsync("api/calling/command/v1/incoming", incomingCall);

        public Task<JObject> AckAsync(string participantUuid) =>
            PostAsync("api/calling/command/v1/ack", new JObject { ["participant_uuid"] = participantUuid });

        public Task<JObject> EventsAsync(JObject events) => PostAsync("api/calling/command/v1/events", events);

        private async Task<JObject> PostAsync(string path, JObject body)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, path));
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ClientCertificates.Add(clientCertificate);
            // The gateway's certificate is self-signed on this machine.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            request.ContentLength = bytes.Length;
            using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }

            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JObject.Parse(await reader.ReadToEndAsync().ConfigureAwait(false));
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse failed)
            {
                using (failed)
                using (var reader = new StreamReader(failed.GetResponseStream()))
                {
                    return new JObject { ["http_status"] = (int)failed.StatusCode, ["body"] = await reader.ReadToEndAsync().ConfigureAwait(false) };
                }
            }
        }
    }
}
