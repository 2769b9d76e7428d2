/*
 * Console logger that funnels every logging style into ConsoleLogBuilder. The fluent methods
 * create a fresh builder tagged with Name and a level string on each call, so operations share no
 * state. The core methods fill that builder with exception and message and write it at once. The
 * extra overloads go through LoggerExtraHelper, which calls back into the core methods with a null
 * exception or null message. The conditional overloads go through LoggerConditionalHelper with an
 * always-true predicate; it builds via the fluent methods, lets the caller's callback populate the
 * operation and then writes it.
 */
using System;


namespace Quabelix.Logging
{
    /// <summary>
    /// Simple logger that logs to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        private readonly LoggerExtraHelper loggerExtraHelper;
        private readonly LoggerConditionalHelper loggerCondHelper;


        public ConsoleLogger(string loggerName)
        {
            Name = loggerName;

            // Both helpers receive this before the constructor finishes; they only store the
            // reference, so the calls they make later see a fully built logger.
            loggerExtraHelper = new LoggerExtraHelper(this);
            // This callback is what finally prints the operation returned by a conditional
            // callback; that callback must return a non-null operation, or Write is called on
            // null.
            loggerCondHelper = new LoggerConditionalHelper(this, logOp => logOp.Write());
        }


        public string Name { get; }


        #region ILoggerCore
        /// <summary>
        /// A null exception adds no Exception field, and a null message leaves the Message field as
        /// "null", which is how the single-argument overloads render.
        /// </summary>
        public void Trace(Exception exception, string message, params object[] parameters)
        {
            Trace().Exception(exception).Message(message, parameters).Write();
        }

        public void Debug(Exception exception, string message, params object[] parameters)
        {
            Debug().Exception(exception).Message(message, parameters).Write();
        }

        public void Info(Exception exception, string message, params object[] parameters)
        {
            Info().Exception(exception).Message(message, parameters).Write();
        }

        public void Warn(Exception exception, string message, params object[] parameters)
        {
            Warn().Exception(exception).Message(message, parameters).Write();
        }

        public void Error(Exception exception, string message, params object[] parameters)
        {
            Error().Exception(exception).Message(message, parameters).Write();
        }

        public void Fatal(Exception exception, string message, params object[] parameters)
        {
            Fatal().Exception(exception).Message(message, parameters).Write();
        }
        #endregion

        #region ILoggerExtra
        public void Trace(string message, params object[] parameters) => loggerExtraHelper.Trace(message, parameters);
        public void Trace(Exception exception) => loggerExtraHelper.Trace(exception);

        public void Debug(string message, params object[] parameters) => loggerExtraHelper.Debug(message, parameters);
        public void Debug(Exception exception) => loggerExtraHelper.Debug(exception);

        public void Info(string message, params object[] parameters) => loggerExtraHelper.Info(message, parameters);
        public void Info(Exception exception) => loggerExtraHelper.Info(exception);

        public void Warn(string message, params object[] parameters) => loggerExtraHelper.Warn(message, parameters);
        public void Warn(Exception exception) => loggerExtraHelper.Warn(exception);

        public void Error(string message, params object[] parameters) => loggerExtraHelper.Error(message, parameters);
        public void Error(Exception exception) => loggerExtraHelper.Error(exception);

        public void Fatal(string message, params object[] parameters) => loggerExtraHelper.Fatal(message, parameters);
        public void Fatal(Exception exception) => loggerExtraHelper.Fatal(exception);
        #endregion

        #region ILoggerFluent
        /// <summary>
        /// Each call returns a new builder, so properties added to one operation never leak into
        /// another; nothing is printed until Write is called on it.
        /// </summary>
        public ILoggingOperation Trace() => new ConsoleLogBuilder(Name, "TRACE");

        public ILoggingOperation Debug() => new ConsoleLogBuilder(Name, "DEBUG");

        public ILoggingOperation Info() => new ConsoleLogBuilder(Name, "INFO");

        public ILoggingOperation Warn() => new ConsoleLogBuilder(Name, "WARN");

        public ILoggingOperation Error() => new ConsoleLogBuilder(Name, "ERROR");

        public ILoggingOperation Fatal() => new ConsoleLogBuilder(Name, "FATAL");
        #endregion

        #region ILoggerConditional
        public void Trace(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // The predicate is always true here, so the callback runs and its result is written on
            // every call.
            loggerCondHelper.Trace(() => true, loggingCallback);
        }

        public void Debug(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            loggerCondHelper.Debug(() => true, loggingCallback);
        }

        public void Info(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            loggerCondHelper.Info(() => true, loggingCallback);
        }

        public void Warn(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            loggerCondHelper.Warn(() => true, loggingCallback);
        }

        public void Error(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            loggerCondHelper.Error(() => true, loggingCallback);
        }

        public void Fatal(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            loggerCondHelper.Fatal(() => true, loggingCallback);
        }
        #endregion
    }
}
