/*
 * Fluent builder contract: each setter returns the operation so calls chain, and Write ends the
 * chain.
 */
using System;
using System.Runtime.CompilerServices;
namespace Quabelix.Logging
{
    public interface ILoggingOperation
    {
        object this[object propertyName] { get; set; }

        ILoggingOperation Message(String message, params Object[] parameters);

        ILoggingOperation Exception(Exception exception);

        ILoggingOperation LoggerName(String loggerName);

        ILoggingOperation Add(object propertyName, object propertyValue);

        ILoggingOperation Set(object propertyName, object propertyValue);

        /// <summary>
        /// When these arguments are omitted, the compiler fills in the calling member, source file
        /// and line.
        /// </summary>
        void Write([CallerMemberName] String callerMemberName = null, [CallerFilePath] String callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0);
    }
}
