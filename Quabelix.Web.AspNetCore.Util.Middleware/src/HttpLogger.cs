/*
 * Logs each HTTP request and its response at debug level, passing headers and body through the
 * injected redactor before they are written. The request body is buffered, read and rewound so
 * later middleware can still read it. While later middleware runs, the response stream is swapped
 * for a memory stream. That stream is then copied to the real stream and read back for the log,
 * and the original stream is restored afterwards even on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

using Quabelix.Logging;
using Quabelix.Web.Util.Logging;

namespace Quabelix.Web.AspNetCore.Util.Middleware
{
    public class HttpLogger : IMiddleware
    {
        private readonly ILoggingRedactor redactor;

        public HttpLogger(ILogger logger, ILoggingRedactor redactor)
        {
            this.Logger = logger;
            this.redactor = redactor;
        }

        private ILogger Logger { get; }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            var request = context.Request;
            var response = context.Response;

            var url = request.GetDisplayUrl();

            this.Logger.Debug(loggingOperation =>
            {
                // Buffering makes the body seekable, so the rewind below can work and downstream
                // readers do not find the stream already consumed.
                request.EnableBuffering();
                var requestBody = new StreamReader(request.Body).ReadToEndAsync().GetAwaiter().GetResult();
                request.Body.Position = 0;
                var detail = this.redactor.Redact(HttpLoggingUtil.GetDetail(GetHeaders(request.Headers), requestBody));
                return loggingOperation.Message("HTTP Request").Add("MsgId", context.TraceIdentifier).Add("Direction", "Incoming").Add("Method", request.Method).Add("RequestURI", url).Add("Detail", detail);
            });

            var originalResponseBody = response.Body;

            try
            {
                using (var body = new MemoryStream())
                {
                    response.Body = body;

                    await next.Invoke(context).ConfigureAwait(false);

                    body.Position = 0;
                    // Copies to the client before reading for the log, because disposing the
                    // reader also disposes the memory stream.
                    await body.CopyToAsync(originalResponseBody).ConfigureAwait(false);

                    body.Position = 0;
                    using (var streamReader = new StreamReader(body))
                    {
                        // JPEG responses are logged as fixed text instead of their bytes.
                        var responseBody = response.ContentType == "image/jpeg" ? "Avatar image." : await streamReader.ReadToEndAsync().ConfigureAwait(false);

                        this.Logger.Debug(loggingOperation =>
                        {
                            var headers = GetHeaders(response.Headers);
                            var detail = this.redactor.Redact(HttpLoggingUtil.GetDetail(headers, responseBody));
                            return loggingOperation.Message("HTTP Response").Add("MsgId", context.TraceIdentifier).Add("Direction", "Incoming").Add("StatusCode", response.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture)).Add("Method", request.Method).Add("RequestURI", url).Add("Detail", detail);
                        });
                    }
                }
            }
            finally
            {
                // Restores the real stream so nothing upstream writes to the disposed memory
                // stream.
                response.Body = originalResponseBody;
            }
        }

        /// <summary>
        /// Copies the headers into a plain dictionary, with each header's values as an array, in
        /// the form HttpLoggingUtil.GetDetail takes.
        /// </summary>
        private static IDictionary<string, string[]> GetHeaders(IHeaderDictionary headers)
        {
            return headers.ToDictionary(header => header.Key, header => header.Value.ToArray());
        }
    }
}
