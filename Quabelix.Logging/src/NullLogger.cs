/*
 * Implements every logging style as a no-op, so code can log without checking whether a real
 * logger exists. The direct message and exception overloads discard their arguments. The fluent
 * overloads hand back a fresh operation that records properties but writes nothing. The callback
 * overloads never run the callback.
 */
using System;
namespace Quabelix.Logging
{
    public class NullLogger : ILogger, ILoggerCore, ILoggerExtra, ILoggerFluent, ILoggerConditional
    {
        /// <summary>
        /// Shared instance; the class holds no instance state, so one object can serve all callers.
        /// </summary>
        public static readonly NullLogger Instance = new NullLogger();

        public String Name
        {
            get
            {
                // Fixed name whatever name a factory was asked for, e.g.
                // NullLoggerFactory.Create("Orders") still yields a logger reporting "NullLogger".
                return "NullLogger";
            }
        }

        /// <summary>
        /// The params array is ignored, so a null message or mismatched format arguments cause no
        /// error here.
        /// </summary>
        public void Debug(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Debug(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        /// <summary>
        /// Exception-only overloads likewise ignore the argument, including null.
        /// </summary>
        public void Debug(Exception exception)
        {
            // Do nothing
        }

        public void Error(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Error(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Error(Exception exception)
        {
            // Do nothing
        }

        public void Fatal(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Fatal(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Fatal(Exception exception)
        {
            // Do nothing
        }

        public void Info(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Info(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Info(Exception exception)
        {
            // Do nothing
        }

        public void Trace(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Trace(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Trace(Exception exception)
        {
            // Do nothing
        }

        public void Warn(String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Warn(Exception exception, String message, params Object[] parameters)
        {
            // Do nothing
        }

        public void Warn(Exception exception)
        {
            // Do nothing
        }

        /// <summary>
        /// Each call allocates a new operation, so properties added in one chain are not visible in
        /// the next.
        /// </summary>
        public ILoggingOperation Debug()
        {
            return new NullLoggingOperation();
        }

        public ILoggingOperation Error()
        {
            return new NullLoggingOperation();
        }

        public ILoggingOperation Fatal()
        {
            return new NullLoggingOperation();
        }

        public ILoggingOperation Info()
        {
            return new NullLoggingOperation();
        }

        public ILoggingOperation Trace()
        {
            // Like the other level methods, this returns a fresh operation and records no level on
            // it.
            return new NullLoggingOperation();
        }

        public ILoggingOperation Warn()
        {
            return new NullLoggingOperation();
        }

        /// <summary>
        /// The callback is never invoked, so any costly work inside it is skipped entirely; a null
        /// callback is likewise accepted.
        /// </summary>
        public void Trace(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }

        public void Debug(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }

        public void Info(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }

        public void Warn(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }

        public void Error(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }

        /// <summary>
        /// Same as the other callback overloads: no operation is created and the callback is never
        /// run.
        /// </summary>
        public void Fatal(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            // Do nothing
        }
    }
}
