using Quabelix.Logging;

namespace Quabelix.Gateway
{
    /// <summary>
    /// Provides useful extension methods for exchanging Gateway-specific contexts for logging.
    /// </summary>
    public static class LoggingExtensions
    {
        /// <summary>
        /// Sets appropriate properties for a specified Gateway's <see cref="CorrelationContext">correlation context</see>
        /// for the given logging operation.
        /// </summary>
        /// <param name="loggingOperation">The given logging operation to extend.</param>
        /// <param name="correlationContext">The given correlation context to append to the logging operation.</param>
        /// <returns>The logging operation updated with correlation context.</returns>
        public static ILoggingOperation SetCorrelationContext(this ILoggingOperation loggingOperation, CorrelationContext correlationContext)
        {
            // The two IDs are logged as separate properties, so the primary ID can be searched on
            // its own. With no additional IDs, AdditionalCorrelationIds is set to an empty string.
            // A null correlationContext throws NullReferenceException here.
            return loggingOperation
                .Set("CorrelationId", correlationContext.PrimaryCorrelationId.ToString())
                .Set("AdditionalCorrelationIds", correlationContext.AdditionalCorrelationIdString);
        }
    }
}
