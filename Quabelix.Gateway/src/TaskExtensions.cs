using System;
using System.Threading.Tasks;
using Quabelix.Logging;

namespace Quabelix.Gateway
{
    /// <summary>
    /// These are extensions for fire-and-forget tasks whose failures would otherwise go unobserved.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// https://blogs.msdn.microsoft.com/pfxteam/2012/02/10/potential-pitfalls-to-avoid-when-passing-around-awaitables/
        /// </summary>
        public static async void ForgetAndLogException(this Task task, ILogger logger, string description = null, CorrelationContext correlationContext = null)
        {
            // Because the method is async void, an exception escaping this catch would be rethrown
            // on the thread pool. So the handler itself must not throw.
            try
            {
                // ConfigureAwait(false) keeps the logging continuation off the caller's
                // synchronization context, so a blocked UI or request context cannot deadlock it.
                await task.ConfigureAwait(false);
            } catch (Exception e)
            {
                // Cancellation is caught as well and is logged as an error like any other
                // exception.
                var logginOperation = logger.Error()
                .Exception(e)
                .Message("Caught an Exception");

                // Description is attached only when it is non-empty, so log entries do not carry a
                // blank property.
                if (!string.IsNullOrEmpty(description))
                {
                    logginOperation = logginOperation.Add("Description", description);
                }

                // The correlation context is optional here, unlike in SetCorrelationContext, which
                // requires a non-null context.
                if(correlationContext != null)
                {
                    logginOperation = logginOperation.SetCorrelationContext(correlationContext);
                }
                
                logginOperation.Write();
            }
        }
    }
}
