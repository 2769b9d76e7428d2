/*
 * Posts requests as JSON to call resources with a token header, then unwraps the ApiResponse
 * envelope into a success flag, the raw body and a typed result. Each instance owns its
 * HttpClient, and that client owns the supplied handler, so disposing this object tears down both.
 * The extension methods call the three-part overload and narrow the tuple to either the raw text
 * or the typed result.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Quabelix.Logging;
using Quabelix.McuApi.Protocol;
using Quabelix.Util;

using Newtonsoft.Json;

namespace Quabelix.McuApi
{
    public sealed class McuCallHttpClient : ThreadSafeDisposable, IMcuCallHttpClient
    {
        private readonly HttpClient httpClient;

        private ILogger Logger { get; } = NullLogger.Instance;

        public McuCallHttpClient (HttpMessageHandler messageHandler, ILogger logger)
        {
            Logger = logger;
            // Passing true makes the HttpClient dispose the handler along with itself, so the
            // handler cannot be reused once this client is disposed.
            httpClient = new HttpClient (messageHandler, true);
        }

        public async Task<(bool success, string rawResponse, TResult result)> SendApiRequestAsync<TResult> (Uri resourceUri, string callToken, object request, CancellationToken cancellationToken)
        {
            // A null or empty token throws instead of returning a false result.
            if (string.IsNullOrEmpty (callToken)) {
                throw new InvalidOperationException ("No call token");
            }

            // Create the HTTP request
            var requestMessage = new HttpRequestMessage (HttpMethod.Post, resourceUri);
            requestMessage.Headers.Add ("token", callToken);
            // With a null request the POST is sent with no body.
            if (request != null) {
                var data = JsonConvert.SerializeObject (request);
                requestMessage.Content = new StringContent (data, Encoding.UTF8, "application/json");
            }

            // Send it
            string responseString;
            try {
                using (var response = await httpClient.SendAsync (requestMessage, cancellationToken).ConfigureAwait (continueOnCapturedContext: false)) {
                    responseString = await response.Content.ReadAsStringAsync ().ConfigureAwait (continueOnCapturedContext: false);
                    // A non-2xx status returns false and keeps the body for diagnosis; the body is
                    // not parsed, so the result stays default.
                    if (response.IsSuccessStatusCode == false)
                        return (false, responseString, default);
                }
            } catch (HttpRequestException e) {
                Logger.Error ().Message ("Caught exception while sending request").Exception (e).Write ();
                // No response was read, so rawResponse and result are both default.
                return (false, default, default);
            }

            // Unpack response, check for errors
            var response2 = JsonConvert.DeserializeObject<ApiResponse<TResult>> (responseString);
            // A 2xx reply can still fail at the envelope level: any Status other than "success"
            // gives false, but the parsed Result is still returned.
            if (response2.Status != "success") {
                return (false, responseString, response2.Result);
            }
            return (true, responseString, response2.Result);
        }

        protected override void Dispose (bool disposing)
        {
            if (disposing) {
                // This also disposes the handler, because the HttpClient was created with
                // disposeHandler set to true.
                httpClient.Dispose ();
            }
        }
    }

    public static class McuCallHttpClientExtensions
    {
        public static async Task<(bool success, string rawResponse)> SendApiRequestAsync (this IMcuCallHttpClient mcuCallHttpClient, Uri resourceUri, string token, object request = null, CancellationToken cancellationToken = default)
        {
            // Uses object as the result type because only the raw text is kept.
            var (success, rawResponse, _) = await mcuCallHttpClient.SendApiRequestAsync<object> (resourceUri, token, request, cancellationToken).ConfigureAwait (continueOnCapturedContext: false);

            return (success, rawResponse);
        }

        public static async Task<(bool success, TResult result)> SendApiRequestAsync<TResult> (this IMcuCallHttpClient mcuCallHttpClient, Uri resourceUri, string token, object request = null, CancellationToken cancellationToken = default)
        {
            var (success, _, result) = await mcuCallHttpClient.SendApiRequestAsync<TResult> (resourceUri, token, request, cancellationToken).ConfigureAwait (continueOnCapturedContext: false);

            return (success, result);
        }
   }
}
