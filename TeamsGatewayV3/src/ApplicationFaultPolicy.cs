/*
 * Installs process-wide handlers that turn trace assertions, unhandled exceptions and unobserved
 * task exceptions into crash records, and offers HandleFatalException for callers such as
 * AppServiceControl.Stop. Before any Environment.FailFast, each path records what it can, then
 * flushes and shuts NLog down, since FailFast skips finally blocks and finalizers.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;
using Quabelix.CrashReport;
using Quabelix.Logging;
using Quabelix.Util;
using ILogger = Quabelix.Logging.ILogger;

namespace TeamsGatewayV3
{
    public class ApplicationFaultPolicy : IApplicationFaultPolicy
    {
        private readonly IExceptionDumper exceptionDumper;

        public ApplicationFaultPolicy(
            IExceptionDumper exceptionDumper,
            ILogger logger
        )
        {
            this.exceptionDumper = exceptionDumper ?? throw new ArgumentNullException(nameof(exceptionDumper));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        private ILogger Logger { get; }

        public void Install()
        {
            // setup handling of Trace messages
            Trace.Listeners.Clear();
            // Clearing first removes any existing listeners, including the default one, so trace
            // output reaches only NLog and the listener below.
            Trace.Listeners.Add(new NLog.NLogTraceListener {AutoLoggerName = true, DisableFlush = true});
            // The callback dumps a DebugAssertException built from the message and shuts NLog
            // down; it does not itself end the process.
            Trace.Listeners.Add(new PexTraceListener(message =>
            {
                exceptionDumper.DumpFatalException(message, new DebugAssertException(message));
                TerminateNLog();
            }));

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Console.WriteLine("Unhandled exception!");

                if (e.ExceptionObject is Exception exception)
                {
                    // A System.Exception was raised as an unhandled exception
                    exceptionDumper.DumpFatalException("Unhandled AppDomain exception", exception);
                    // NLog is shut down after the dump and before FailFast, so the log entries
                    // written so far reach their targets.
                    TerminateNLog();
                    Environment.FailFast("Unhandled AppDomain exception", exception);
                }
                else
                {
                    // Not a System.Exception, rare but possible
                    Logger
                        .Fatal()
                        .Message("Unhandled non-CLS-compliant AppDomain exception")
                        .Add("ExceptionObject", e.ExceptionObject)
                        .Write();

                    // There is no dump on this path because the dumper takes an Exception; the
                    // fatal entry above is written out by TerminateNLog.
                    TerminateNLog();
                    Environment.FailFast("Unhandled non-CLS-compliant AppDomain exception");
                }
            };

            // Raised when a faulted task whose exception was never observed is finalized; here
            // that counts as fatal.
            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                exceptionDumper.DumpFatalException("Unobserved task exception", e.Exception);
                TerminateNLog();
                Environment.FailFast("Unobserved task exception", e.Exception);
            };
        }

        public void HandleFatalException(string message, Exception exception)
        {
            exceptionDumper.DumpFatalException(message, exception);
            TerminateNLog();
            Environment.FailFast(message, exception);
        }

        private static void TerminateNLog()
        {
            // Disabling logging first stops new events from being queued while the flush runs; the
            // flush waits at most 60 seconds before Shutdown closes the targets.
            using (LogManager.DisableLogging())
            {
                LogManager.Flush(TimeSpan.FromSeconds(60.0));
                LogManager.Shutdown();
            }
        }
    }
}
