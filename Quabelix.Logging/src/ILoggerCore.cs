using System;
namespace Quabelix.Logging
{
    /// <summary>
    /// Defines core logging methods.
    /// </summary>
    public interface ILoggerCore
    {
        /// <summary>
        /// Gets the name of the logger.
        /// </summary>
        String Name { get; }

        /// <summary>
        /// Logs a Trace message.
        /// </summary>
        void Trace(Exception exception, String message, params Object[] parameters);

        /// <summary>
        /// Logs a Debug message.
        /// </summary>
        void Debug(Exception exception, String message, params Object[] parameters);

        /// <summary>
        /// Logs a Info message.
        /// </summary>
        void Info(Exception exception, String message, params Object[] parameters);

        /// <summary>
        /// Logs a Warn message.
        /// </summary>
        void Warn(Exception exception, String message, params Object[] parameters);

        /// <summary>
        /// Logs a Error message.
        /// </summary>
        void Error(Exception exception, String message, params Object[] parameters);

        /// <summary>
        /// Logs a Fatal message.
        /// </summary>
        void Fatal(Exception exception, String message, params Object[] parameters);
    }
}
