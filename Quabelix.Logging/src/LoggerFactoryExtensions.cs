/*
 * Lets callers ask a factory for a logger named after a type's full name, after checking both
 * arguments for null.
 */
using System;

namespace Quabelix.Logging
{
    public static class LoggerFactoryExtensions
    {
        public static ILogger Create(this ILoggerFactory @this, Type type)
        {
            if (@this == null)
            {
                throw new ArgumentNullException(paramName: nameof(@this));
            }

            if (type == null)
            {
                throw new ArgumentNullException(paramName: nameof(type));
            }

            return @this.Create(name: type.FullName);
        }
    }
}
