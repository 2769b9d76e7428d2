/*
 * Provides the short overloads of ILoggerExtra by forwarding to the three-argument core methods of
 * a wrapped ILoggerCore. Message overloads pass a null exception, and exception overloads pass a
 * null message and no parameters.
 */
using System;

namespace Quabelix.Logging
{
    /// <summary>
    /// Helper class implementing <see cref="ILoggerExtra"/>.
    /// </summary>
    public class LoggerExtraHelper : ILoggerExtra
    {
        private readonly ILoggerCore coreLogger;


        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerExtraHelper"/> class for the specified
        /// core logger.
        /// </summary>
        /// <param name="coreLogger">The core <see cref="ILoggerCore"/> logger to use for writing</param>
        public LoggerExtraHelper(ILoggerCore coreLogger)
        {
            // The core logger is not null-checked, so a null here only surfaces as a
            // NullReferenceException at the first logging call.
            this.coreLogger = coreLogger;
        }


        #region ILoggerExtra
        public void Trace(string message, params object[] parameters) => coreLogger.Trace(null, message, parameters);
        /// <summary>
        /// Passing null as the message leaves the params list empty; what the output shows for the
        /// missing message depends on the core logger.
        /// </summary>
        public void Trace(Exception exception) => coreLogger.Trace(exception, null);

        public void Debug(string message, params object[] parameters) => coreLogger.Debug(null, message, parameters);
        public void Debug(Exception exception) => coreLogger.Debug(exception, null);

        public void Info(string message, params object[] parameters) => coreLogger.Info(null, message, parameters);
        public void Info(Exception exception) => coreLogger.Info(exception, null);

        public void Warn(string message, params object[] parameters) => coreLogger.Warn(null, message, parameters);
        public void Warn(Exception exception) => coreLogger.Warn(exception, null);

        public void Error(string message, params object[] parameters) => coreLogger.Error(null, message, parameters);
        public void Error(Exception exception) => coreLogger.Error(exception, null);

        public void Fatal(string message, params object[] parameters) => coreLogger.Fatal(null, message, parameters);
        public void Fatal(Exception exception) => coreLogger.Fatal(exception, null);
        #endregion ILoggerExtra
    }
}
