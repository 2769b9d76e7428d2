using Quabelix.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;

namespace Quabelix.Util.WebApi.Logging
{
    public class ExceptionLogger : IExceptionLogger
    {
        public ExceptionLogger(ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// The initializer runs before the constructor body, so a null logger passed in still
        /// replaces this default.
        /// </summary>
        public ILogger Logger { get; } = NullLogger.Instance;

        public Task LogAsync(ExceptionLoggerContext context, CancellationToken cancellationToken)
        {
            // Only logs; it returns a completed task and never handles or rethrows the exception.
            Logger
                .Error()
                .Message("Exception processing HTTP request")
                .Exception(context.Exception)
                .Write();

            return Task.CompletedTask;
        }
    }
}
