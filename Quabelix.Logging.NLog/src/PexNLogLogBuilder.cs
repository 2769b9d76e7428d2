/*
 * Adapts NLog's fluent LogBuilder to ILoggingOperation, so a caller can chain properties, an
 * exception, a message and a logger name onto one LogEventInfo and then emit it. Each chaining
 * method changes the builder's single event and returns the same instance. Events leave by one of
 * two paths. Write first records the caller member, file and line as properties and as caller
 * info, then logs through the wrapped NLog logger. WriteUsing hands the event to a delegate that
 * PexNLogLogger supplies. Both paths do nothing when the event's level is disabled.
 */
using System;
using System.Runtime.CompilerServices;
using NLog;
using NLog.Fluent;

namespace Quabelix.Logging.NLog
{
    internal class PexNLogLogBuilder : LogBuilder, ILoggingOperation
    {
        private readonly global::NLog.ILogger logger;

        public PexNLogLogBuilder(global::NLog.ILogger logger, LogLevel logLevel) : base(logger, logLevel)
        {
            this.logger = logger;
        }

        public object this[object key]
        {
            get => LogEventInfo.Properties[key];
            set => LogEventInfo.Properties[key] = value;
        }
        /// <summary>
        /// Add inserts through the dictionary's Add, while the indexer assigns by key and Set goes
        /// through LogBuilder.Property.
        /// </summary>
        public ILoggingOperation Add(object propertyName, object propertyValue)
        {
            LogEventInfo.Properties.Add(propertyName, propertyValue);
            return this;
        }

        public ILoggingOperation Set(object propertyName, object propertyValue)
        {
            Property(propertyName, propertyValue);
            return this;
        }

        ILoggingOperation ILoggingOperation.Exception(Exception exception)
        {
            Exception(exception);
            return this;
        }

        ILoggingOperation ILoggingOperation.Message(string message, params object[] parameters)
        {
            // The null is passed as the format provider argument of LogBuilder.Message.
            Message(null, message, parameters);
            return this;
        }

        ILoggingOperation ILoggingOperation.LoggerName(string loggerName)
        {
            LoggerName(loggerName);
            return this;
        }

        public void Write([CallerMemberName] string callerMemberName = null,
                      [CallerFilePath] string callerFilePath = null,
                      [CallerLineNumber] int callerLineNumber = 0)
        {
            // The level is checked before any caller properties are added, so a disabled level
            // causes no dictionary writes.
            if (!logger.IsEnabled(LogEventInfo.Level))
                return;

            if (callerMemberName != null)
            {
                Property("CallerMemberName", callerMemberName);
            }
            if (callerFilePath != null)
            {
                Property("CallerFilePath", callerFilePath);
            }
            // Zero is the parameter default and is treated as no line number.
            if (callerLineNumber != 0)
            {
                Property("CallerLineNumber", callerLineNumber);
            }

            // The same values are also stored on the event as caller info, apart from the
            // properties that pex-all-event-properties filters out.
            LogEventInfo.SetCallerInfo(null, callerMemberName, callerFilePath, callerLineNumber);

            // typeof(PexNLogLogBuilder) is the wrapper type that NLog skips when it looks up the
            // call site.
            logger.Log(typeof(PexNLogLogBuilder), LogEventInfo);
        }

        /// <summary>
        /// This path applies the same level check, but leaves delivery to the delegate and adds no
        /// caller properties.
        /// </summary>
        internal void WriteUsing(Action<LogEventInfo> log)
        {
            if (!logger.IsEnabled(LogEventInfo.Level))
                return;

            log(LogEventInfo);
        }
    }
}
