/*
 * Sits in an HttpClient handler pipeline and writes two debug entries per call: the outgoing
 * request before it is passed on, and the response after it returns. Both entries share a fresh
 * GUID as MsgId so they can be paired, and both carry the method and URI captured before sending.
 * Headers and body go through HttpLoggingUtil.GetDetail and then the redactor, so secrets are
 * masked before the text reaches the logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Logging;

namespace Quabelix.Web.Util.Logging
{
    /// <summary>
    /// This class is a custom HttpMessageHandler which logs the outgoing request
    /// and the incoming response with the option to redact sensitive data.
    /// </summary>
    public class LoggingMessageHandler : DelegatingHandler
    {
        /// <summary>
        /// Applied to the whole detail text of both entries; Redact is called on it directly, so it
        /// must not be null.
        /// </summary>
        private readonly ILoggingRedactor redactor;

        public LoggingMessageHandler(
            ILogger logger,
            ILoggingRedactor redactor)
        {
            Logger = logger;
            this.redactor = redactor;
        }

        public ILogger Logger { get; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var localMessageId = Guid.NewGuid().ToString();
            var requestUriText = request.RequestUri.ToString();
            var requestMethod = request.Method.ToString();

            // Read outside the logging callback, so the body is loaded on every call;
            // ReadAsStringAsync buffers the content, so it can still be sent afterwards.
            var requestBody = await GetRawBodyAsync(request.Content).ConfigureAwait(false);
            Logger.Debug(loggingOperation =>
            {
                var headers = GetHeaders(request.Headers, request.Content);

                var detail = redactor.Redact(HttpLoggingUtil.GetDetail(headers, requestBody));

                return loggingOperation
                    .Message("HTTP Request")
                    .Add("MsgId", localMessageId)
                    .Add("Direction", "Outgoing")
                    .Add("Method", requestMethod)
                    .Add("RequestURI", requestUriText)
                    .Add("Detail", detail);
            });

            // Exceptions from the inner handler propagate, and no response entry is written.
            var response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // Reading the body here loads the whole response into memory before the caller
            // receives it.
            var responseBody = await GetRawBodyAsync(response.Content).ConfigureAwait(false);
            Logger.Debug(loggingOperation =>
            {
                var headers = GetHeaders(response.Headers, response.Content);

                var detail = redactor.Redact(HttpLoggingUtil.GetDetail(headers, responseBody));

                return loggingOperation
                    .Message("HTTP Response")
                    .Add("MsgId", localMessageId)
                    .Add("Direction", "Outgoing")
                    .Add(
                        "StatusCode",
                        ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture))
                    .Add("Method", requestMethod)
                    .Add("RequestURI", requestUriText)
                    .Add("Detail", detail);
            });

            return response;
        }

        /// <summary>
        /// Merges message headers and content headers into one map. If a name occurs in both
        /// collections, ToDictionary throws ArgumentException.
        /// </summary>
        private static IDictionary<string, string[]> GetHeaders(
            HttpHeaders headers,
            HttpContent content)
        {
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> headerCollection = headers;

            if (content != null)
            {
                headerCollection = headerCollection.Concat(content.Headers);
            }

            return headerCollection.ToDictionary(a => a.Key, a => a.Value.ToArray());
        }

        /// <summary>
        /// Null content, such as a request with no body, yields an empty string, which GetDetail
        /// treats as no body.
        /// </summary>
        private static async Task<string> GetRawBodyAsync(HttpContent content)
        {
            if (content == null)
            {
                return string.Empty;
            }

            var body = await content.ReadAsStringAsync().ConfigureAwait(false);

            return body;
        }
    }
}
