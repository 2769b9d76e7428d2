/*
 * Builds a child logger by appending a dot and a suffix to the parent's name, then asking the
 * parent's own factory for a logger of that name.
 */
using System;

namespace Quabelix.Logging
{
    public static class LoggerExtensions
    {
        public static ILogger CreateSubLogger(this ILogger parentLogger, string subLoggerNameSuffix)
        {
            if (parentLogger == null)
            {
                throw new ArgumentNullException(paramName: nameof(parentLogger));
            }

            if (string.IsNullOrEmpty(value: subLoggerNameSuffix))
            {
                throw new ArgumentNullException(paramName: nameof(subLoggerNameSuffix));
            }

            // E.g. parent "App" with suffix "Db" gives "App.Db".
            var subLoggerName = parentLogger.Name + "." + subLoggerNameSuffix;

            return parentLogger.Factory.Create(name: subLoggerName);
        }
    }
}
