using System;
namespace Quabelix.Logging
{
    /// <summary>
    /// Defines logging methods. Allows for passing Func to a delegate which allows for expensive operations to only execute when a log level is enabled.
    /// </summary>
    public interface ILoggerConditional
    {
        void Trace(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
        void Debug(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
        void Info(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
        void Warn(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
        void Error(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
        void Fatal(Func<ILoggingOperation, ILoggingOperation> loggingCallback);
    }
}
