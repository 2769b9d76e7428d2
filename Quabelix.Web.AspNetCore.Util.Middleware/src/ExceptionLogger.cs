/*
 * Logs any exception escaping later middleware as an error tagged with the request's trace
 * identifier, so the failure can be matched to other log entries for the same request.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using Quabelix.Logging;

namespace Quabelix.Web.AspNetCore.Util.Middleware
{
    public class ExceptionLogger : IMiddleware
    {
        public ExceptionLogger(ILogger logger)
        {
            this.Logger = logger;
        }

        private ILogger Logger { get; }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            try
            {
                await next.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.Logger.Error().Message("Exception processing HTTP request").Add("MsgId", context.TraceIdentifier).Exception(ex).Write();
                // Rethrows with the original stack so outer handlers still see the failure.
                throw;
            }
        }
    }
}
