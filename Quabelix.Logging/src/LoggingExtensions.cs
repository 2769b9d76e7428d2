/*
 * Copies a correlation context onto a logging operation as two properties: the primary Guid text
 * under "CorrelationId" and the comma-joined extra ids under "AdditionalCorrelationIds". The
 * second Set is chained onto what the first returns.
 */
namespace Quabelix.Logging
{
    using System;

    public static class LoggingExtensions
    {
        public static ILoggingOperation SetCorrelationContext(this ILoggingOperation loggingOperation, CorrelationContext correlationContext)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            if (correlationContext == null)
            {
                throw new ArgumentNullException(paramName: nameof(correlationContext));
            }

            // With no extra ids added, the second value is an empty string.
            return loggingOperation.Set(
                propertyName: "CorrelationId",
                propertyValue: correlationContext.PrimaryCorrelationId.ToString())
                .Set(
                    propertyName: "AdditionalCorrelationIds",
                    propertyValue: correlationContext.AdditionalCorrelationIdString);
        }
    }
}
