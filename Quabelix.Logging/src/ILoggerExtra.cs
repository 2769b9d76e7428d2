using System;
namespace Quabelix.Logging
{
    /// <summary>
    /// Defines extra logging methods.
    /// </summary>
    public interface ILoggerExtra
    {
        /// <summary>
        /// Logs a Trace message.
        /// </summary>
        void Trace(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Trace message.
        /// </summary>
        void Trace(Exception exception);

        /// <summary>
        /// Logs a Debug message.
        /// </summary>
        void Debug(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Debug message.
        /// </summary>
        void Debug(Exception exception);

        /// <summary>
        /// Logs a Info message.
        /// </summary>
        void Info(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Info message.
        /// </summary>
        void Info(Exception exception);

        /// <summary>
        /// Logs a Warn message.
        /// </summary>
        void Warn(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Warn message.
        /// </summary>
        void Warn(Exception exception);

        /// <summary>
        /// Logs a Error message.
        /// </summary>
        void Error(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Error message.
        /// </summary>
        void Error(Exception exception);

        /// <summary>
        /// Logs a Fatal message.
        /// </summary>
        void Fatal(String message, params Object[] parameters);

        /// <summary>
        /// Logs a Fatal message.
        /// </summary>
        void Fatal(Exception exception);
    }
}
