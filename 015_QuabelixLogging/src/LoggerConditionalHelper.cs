/*
 * Implements conditional logging on top of any ILoggerFluent. For each level it checks its
 * arguments and evaluates the predicate. Only when the predicate returns true does it create an
 * operation at the matching level, pass it through the caller's callback and hand the callback's
 * result to the write callback supplied at construction. Because the predicate is evaluated first,
 * a false result means no operation is created and the logging callback never runs. The six level
 * methods differ only in which fluent method they call.
 */
using System;

namespace Quabelix.Logging
{
    /// <summary>
    /// Helper class implementing <see cref="ILoggerConditional"/>.
    /// </summary>
    public class LoggerConditionalHelper
    {
        private readonly ILoggerFluent logger;
        private readonly Action<ILoggingOperation> writeCallback;


        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerConditionalHelper"/> class for the specified
        /// core logger.
        /// </summary>
        /// <param name="logger">The core <see cref="ILoggerFluent"/> logger to use for writing</param>
        /// <param name="writeCallback">The callback to call actually writing the log statument</param>
        public LoggerConditionalHelper(ILoggerFluent logger, Action<ILoggingOperation> writeCallback)
        {
            // Both dependencies are checked once here, so the level methods can use them without
            // further null checks.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.writeCallback = writeCallback ?? throw new ArgumentNullException(nameof(writeCallback));
        }


        #region ILoggerConditional
        public void Trace(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Arguments are validated before the predicate runs, so a null callback throws even
            // when the predicate would have returned false.
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            if (predicate())
            {
                // Order matters: create the operation, let the callback add the message or
                // properties, then write. Whatever the callback returns is written, so it may
                // return a different operation than the one it received; a null return is passed
                // to writeCallback as is.
                writeCallback(loggingCallback(logger.Trace()));
            }
        }

        public void Debug(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            if (predicate())
            {
                writeCallback(loggingCallback(logger.Debug()));
            }
        }

        public void Info(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            if (predicate())
            {
                writeCallback(loggingCallback(logger.Info()));
            }
        }

        public void Warn(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            if (predicate())
            {
                writeCallback(loggingCallback(logger.Warn()));
            }
        }

        public void Error(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            if (predicate())
            {
                writeCallback(loggingCallback(logger.Error()));
            }
        }

        public void Fatal(Func<bool> predicate, Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            if (predicate == null) { throw new ArgumentNullException(nameof(predicate)); }
            if (loggingCallback == null) { throw new ArgumentNullException(nameof(loggingCallback)); }

            // Same sequence as Trace, using the fatal-level operation.
            if (predicate())
            {
                writeCallback(loggingCallback(logger.Fatal()));
            }
        }
        #endregion
    }
}
