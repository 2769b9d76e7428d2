/*
 * Wraps an NLog logger behind the library's logging interfaces and offers four call styles for
 * each level. These are calls with both an exception and a message, shorthand calls with only a
 * message or only an exception, fluent builders, and conditional callbacks. The
 * exception-and-message overloads build a PexNLogLogBuilder and send its event through the private
 * Log method. Shorthand calls go to LoggerExtraHelper, and callback calls go to
 * LoggerConditionalHelper. Both helpers are built around this instance. The conditional helper is
 * given a write delegate that casts each operation back to PexNLogLogBuilder and routes it through
 * Log as well.
 */
using System;
using System.Runtime.CompilerServices;
using NLog;

namespace Quabelix.Logging.NLog
{
    public class PexNLogLogger : ILogger, ILoggerCore, ILoggerExtra, ILoggerFluent, ILoggerConditional
    {
        private readonly global::NLog.ILogger logger;
        /// <summary>
        /// Both helpers hold a reference back to this logger, so they are created in the
        /// constructor after the NLog logger is stored.
        /// </summary>
        private readonly LoggerExtraHelper loggerExtraHelper;
        private readonly LoggerConditionalHelper loggerCondHelper;
        public PexNLogLogger(global::NLog.ILogger logger)
        {
            this.logger = logger;
            this.loggerExtraHelper = new LoggerExtraHelper(this);
            // The cast requires that each operation the helper writes came from this class's
            // builder methods. Any other ILoggingOperation throws InvalidCastException here.
            this.loggerCondHelper = new LoggerConditionalHelper(this, logOp => ((PexNLogLogBuilder)logOp).WriteUsing(this.Log));
        }

        public string Name { get => this.logger.Name; }

        /// <summary>
        /// The event is built fluently and sent through WriteUsing(Log), so on this path no caller
        /// member, file or line properties are attached, unlike ILoggingOperation.Write. When Trace
        /// is disabled, the builder is still created and the event is then dropped inside
        /// WriteUsing. The other five levels below follow the same pattern.
        /// </summary>
        public void Trace(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Trace().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        public void Debug(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Debug().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        public void Info(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Info().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        public void Warn(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Warn().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        public void Error(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Error().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        public void Fatal(Exception exception, string message, params object[] parameters)
        {
            ((PexNLogLogBuilder)Fatal().Exception(exception).Message(message, parameters)).WriteUsing(this.Log);
        }

        /// <summary>
        /// NoInlining keeps each of these forwarding methods as a real frame on the call stack
        /// instead of letting the JIT fold it into its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(string message, params object[] parameters) => this.loggerExtraHelper.Trace(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(Exception exception) => this.loggerExtraHelper.Trace(exception);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(string message, params object[] parameters) => this.loggerExtraHelper.Debug(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Exception exception) => this.loggerExtraHelper.Debug(exception);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(string message, params object[] parameters) => this.loggerExtraHelper.Info(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(Exception exception) => this.loggerExtraHelper.Info(exception);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(string message, params object[] parameters) => this.loggerExtraHelper.Warn(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(Exception exception) => this.loggerExtraHelper.Warn(exception);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(string message, params object[] parameters) => this.loggerExtraHelper.Error(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Exception exception) => this.loggerExtraHelper.Error(exception);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(string message, params object[] parameters) => this.loggerExtraHelper.Fatal(message, parameters);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(Exception exception) => this.loggerExtraHelper.Fatal(exception);

        /// <summary>
        /// Each call returns a new builder that holds its own LogEventInfo at the named level, so
        /// operations from separate calls never share properties. Nothing is logged until Write or
        /// WriteUsing is called on the builder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Trace() => new PexNLogLogBuilder(logger, LogLevel.Trace);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Debug() => new PexNLogLogBuilder(logger, LogLevel.Debug);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Info() => new PexNLogLogBuilder(logger, LogLevel.Info);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Warn() => new PexNLogLogBuilder(logger, LogLevel.Warn);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Error() => new PexNLogLogBuilder(logger, LogLevel.Error);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILoggingOperation Fatal() => new PexNLogLogBuilder(logger, LogLevel.Fatal);

        /// <summary>
        /// The enabled check is passed as a lambda, so IsTraceEnabled is read only when the helper
        /// evaluates it, and the helper decides there whether the callback runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trace(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Trace(() => this.logger.IsTraceEnabled, loggingCallback);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Debug(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Debug(() => this.logger.IsDebugEnabled, loggingCallback);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Info(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Info(() => this.logger.IsInfoEnabled, loggingCallback);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warn(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Warn(() => this.logger.IsWarnEnabled, loggingCallback);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Error(() => this.logger.IsErrorEnabled, loggingCallback);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fatal(Func<ILoggingOperation, ILoggingOperation> loggingCallback)
        {
            this.loggerCondHelper.Fatal(() => this.logger.IsFatalEnabled, loggingCallback);
        }

        /// <summary>
        /// Every write from this class passes typeof(PexNLogLogger) as the wrapper type for NLog's
        /// call-site lookup. The builder's own Write passes typeof(PexNLogLogBuilder) instead.
        /// </summary>
        private void Log(LogEventInfo logEventInfo) => this.logger.Log(typeof(PexNLogLogger), logEventInfo);
    }
}
