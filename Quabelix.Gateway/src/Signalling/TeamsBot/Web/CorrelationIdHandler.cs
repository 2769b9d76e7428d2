using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Quabelix.Logging;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
    public class CorrelationIdHandler : IMiddleware
    {
        public const string CidHeaderName = "X-Microsoft-Skype-Chain-ID";
        private readonly ICorrelationId correlationId;

        public CorrelationIdHandler(ILogger logger, ICorrelationId correlationId)
        {
            Logger = logger;
            this.correlationId = correlationId;
        }

        private ILogger Logger { get; }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // The ID is stored before the rest of the pipeline runs so downstream code can read
            // it; a missing or blank header stores nothing and yields null.
            var requestCid = GetCorrelationIdFromRequestHeaders(context.Request.Headers);

            await next.Invoke(context).ConfigureAwait(false);

            // The ID is read back after the pipeline, so a handler that replaced it is reflected
            // in the response header; a response that has already started keeps its headers.
            var responseCid = context.Response.HasStarted ? correlationId.GetCurrentId() : SetCorrelationIdOnResponseHeaders(context.Response.Headers);

            WarnIfDifferent(requestCid, responseCid);
        }

        private string GetCorrelationIdFromRequestHeaders(IHeaderDictionary headers)
        {
            return correlationId.SetCurrentId(headers[CidHeaderName]);
        }

        private string SetCorrelationIdOnResponseHeaders(IHeaderDictionary headers)
        {
            var value = correlationId.GetCurrentId();
            if (value != null)
            {
                // This runs after next has finished, so it fails if the header is already present.
                headers.Add(CidHeaderName, value);
            }
            return value;
        }

        private void WarnIfDifferent(string requestCid, string responseCid)
        {
            // No warning is logged when either side has no ID.
            if (requestCid == null || responseCid == null)
            {
                return;
            }

            if (!string.Equals(requestCid, responseCid, StringComparison.Ordinal))
            {
                Logger.Warn()
                    .Message("The correlationID of the incoming request is different from the outgoing response.")
                    .Add("RequestCID", requestCid)
                    .Add("ResponseCID", responseCid)
                    .Write();
            }
        }
    }
}
