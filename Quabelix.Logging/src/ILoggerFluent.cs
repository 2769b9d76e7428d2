namespace Quabelix.Logging
{
    /// <summary>
    /// Defines fluent logging methods.
    /// </summary>
    public interface ILoggerFluent
    {
        /// <summary>
        /// Enables logging within a Trace operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Trace();

        /// <summary>
        /// Enables logging within a Debug operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Debug();

        /// <summary>
        /// Enables logging within a Info operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Info();

        /// <summary>
        /// Enables logging within a Warn operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Warn();

        /// <summary>
        /// Enables logging within a Error operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Error();

        /// <summary>
        /// Enables logging within a Fatal operation.
        /// </summary>
        /// <returns>The fluent logging operation.</returns>
        ILoggingOperation Fatal();
    }
}
