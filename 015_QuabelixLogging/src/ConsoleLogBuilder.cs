/*
 * Accumulates one log entry (logger name, level, optional exception, formatted message and
 * key/value properties) through chained setters that each return the same instance. Write then
 * renders the entry as a single line and prints it to the console. Every value in the line is
 * converted with the invariant culture, escaped and wrapped in double quotes, while property keys
 * are formatted unescaped. A static lock shared by all instances serializes the console writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;


namespace Quabelix.Logging
{
    internal class ConsoleLogBuilder : ILoggingOperation
    {
        private readonly string logLevel;
        private string loggerName;
        private Exception exception;
        private string message;

        /// <summary>
        /// Add throws on a duplicate key, whereas Set and the indexer overwrite an existing value;
        /// reading an absent key through the indexer throws.
        /// </summary>
        private IDictionary<object, object> Properties { get; } = new Dictionary<object, object>();

        public ConsoleLogBuilder(string loggerName, string logLevel)
        {
            this.loggerName = loggerName;
            this.logLevel = logLevel;
        }


        public object this[object key]
        {
            get => Properties[key];
            set => Properties[key] = value;
        }


        public ILoggingOperation Add(object propertyName, object propertyValue)
        {
            Properties.Add(propertyName, propertyValue);
            return this;
        }


        public ILoggingOperation Set(object propertyName, object propertyValue)
        {
            this[propertyName] = propertyValue;
            return this;
        }


        public ILoggingOperation Exception(Exception exception)
        {
            this.exception = exception;
            return this;
        }


        /// <summary>
        /// A null message leaves any earlier message in place. Otherwise braces in the message are
        /// format items, so literal braces must be doubled and every index needs a matching
        /// parameter.
        /// </summary>
        public ILoggingOperation Message(string message, params object[] parameters)
        {
            if (message != null)
            {
                this.message = string.Format(CultureInfo.InvariantCulture, message, parameters);
            }
            return this;
        }


        public ILoggingOperation LoggerName(string loggerName)
        {
            this.loggerName = loggerName;
            return this;
        }


        private static readonly object SyncLock = new object();

        public void Write([CallerMemberName] string callerMemberName = null, [CallerFilePath] string callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            var propertyStr =
                string.Join(
                    " ",
                    Properties.Select(x => string.Format(CultureInfo.InvariantCulture, "{0}={1}", x.Key, EscapeAndWrapInQuotes(x.Value)))
                );
            // The separating space is added only when properties exist, so an entry without them
            // ends right after the message or exception field.
            if (propertyStr.Length > 0)
            {
                propertyStr = " " + propertyStr;
            }

            var exceptionStr = string.Empty;
            if (exception != null)
            {
                exceptionStr = string.Format(CultureInfo.InvariantCulture, " Exception={0}", EscapeAndWrapInQuotes(exception));
            }

            var timeStr = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffK", CultureInfo.InvariantCulture);
            // Levels are right-aligned to five characters, e.g. "INFO" becomes " INFO", so the
            // fields line up across levels. Null property values go through the object overload
            // and print as an empty quoted string, while a null message or logger name prints as
            // "null".
            var logTextLine =
                string.Format(CultureInfo.InvariantCulture,
                    "{0} {1} Tid={2} Logger={3} Message={4}{5}{6}", timeStr, logLevel.PadLeft(5), EscapeAndWrapInQuotes(Thread.CurrentThread.ManagedThreadId), EscapeAndWrapInQuotes(loggerName), EscapeAndWrapInQuotes(message), propertyStr, exceptionStr);


            lock (SyncLock)
#pragma warning disable PS0020 // Avoid synchronous Console tasks.
            {
                Console.WriteLine(logTextLine);
            }
#pragma warning restore PS0020 // Avoid synchronous Console tasks.
        }


        private static string EscapeAndWrapInQuotes(object obj)
        {
            return EscapeAndWrapInQuotes(Convert.ToString(obj, CultureInfo.InvariantCulture));
        }

        private static string EscapeAndWrapInQuotes(string value)
        {
            if (value == null)
            {
                return "\"null\"";
            }
            else
            {
                // Escape chars; \ and "
                value = Regex.Replace(value, @"\\", @"\\", RegexOptions.Compiled | RegexOptions.CultureInvariant);
                // Backslashes are doubled before quotes are escaped. In the opposite order, the
                // backslash just added in front of a quote would itself be doubled, and the quote
                // would no longer read as escaped.
                value = Regex.Replace(value, @"""", @"\""", RegexOptions.Compiled | RegexOptions.CultureInvariant);

                // Wrap in quotes
                return string.Format(CultureInfo.InvariantCulture, "\"{0}\"", value);
            }
        }
    }
}
