using System;
using Quabelix.Logging;

namespace Quabelix.Calling
{
  /// <summary>
  /// Extensions for <see cref="ILogger"/> and <see cref="ILoggingOperation"/> related to the Calling library
  /// </summary>
  public static class LoggingExtensions
  {
    private const string CorrelationIdKey = "CorrelationId";
    private const string AdditionalCorrelationIdsKey = "AdditionalCorrelationIds";

    /// <summary>
    /// Extension method on <see cref="ILoggingOperation"/> for setting the Correlation Context properties to log scope
    /// </summary>
    /// <param name="loggingOperation">LoggingOperation to extend</param>
    /// <param name="correlationContext">The Correlation Context to be set</param>
    /// <returns>A <see cref="ILoggingOperation"/> with properties defined by the <see cref="CorrelationContext"/> instance. The LoggingOperation should be disposed to revert it.</returns>
    public static ILoggingOperation SetCorrelationContext(this ILoggingOperation loggingOperation, CorrelationContext correlationContext)
    {
      if (loggingOperation == null)
      {
        throw new ArgumentNullException(nameof(loggingOperation));
      }

      if (correlationContext == null)
      {
        throw new ArgumentNullException(nameof(correlationContext));
      }

      return loggingOperation
        .Set(CorrelationIdKey, correlationContext.PrimaryCorrelationId.ToString())
        .Set(AdditionalCorrelationIdsKey, correlationContext.AdditionalCorrelationIdString);
    }
  }
}
