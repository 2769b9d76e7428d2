using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Configuration;
using NLog;
using Quabelix.Azure;
using Quabelix.CrashReport;
using Quabelix.DirectoryMonitor;
using Quabelix.Logging;
using Quabelix.Logging.NLog;
using Quabelix.Util;

namespace CrashReporter
{
    public class CrashReporterService : ThreadSafeDisposable
    {
        private readonly ILogger logger;
        private readonly DirectoryMonitor directoryMonitor;
        private readonly CancellationTokenSource tokenSource;
        private Task processorTask;

        public CrashReporterService()
        {
        	// Created before anything else so Start and Stop always share one token; cancelling it
        	// is how Stop ends the processor loop.
        	tokenSource = new CancellationTokenSource();

            // Get config settings
            NameValueCollection azureConfig = (NameValueCollection)ConfigurationManager.GetSection("azureConfig");
            NameValueCollection appConfig = (NameValueCollection)ConfigurationManager.GetSection("appConfig");
            NameValueCollection incidentReporting = (NameValueCollection)ConfigurationManager.GetSection("incidentReporting");

            logger = GetLogger("Quabelix.CrashReporter");
            // The filter is "*" plus the configured extension, so that setting should include its
            // leading dot, e.g. ".dmp" gives "*.dmp".
            directoryMonitor = new DirectoryMonitor(logger, appConfig["directory"], "*" + incidentReporting["exceptionExtension"]);

            // Set up uploaders
            var reporter = new Reporter(logger);

            logger.Trace("Setting up AzureBlobUploader");
            // Blob upload is always registered; the incident uploader below is optional and added
            // after it.
            reporter.Add(new AzureBlobUploader(logger, azureConfig["storageConnectionString"], azureConfig["storageContainer"], Environment.MachineName));

            // Any casing of "true" enables the extra uploader. A missing key gives null here and
            // the constructor throws.
            if (incidentReporting["incidentReportingEnabled"].ToLower().Equals("true"))
            {
                logger.Trace("Setting up ACRUploader");
                reporter.Add(new ACRUploader(logger,
                                             incidentReporting["incidentReportingUrl"],
                                             incidentReporting["installPath"],
                                             incidentReporting["versionPath"],
                                             incidentReporting["botConfigPath"]
                                             ));
            }

            // Registration must happen before Start, since the processor task begins running as
            // soon as the service starts.
            directoryMonitor.Processor.Register(reporter);
        }

        private static ILogger GetLogger(string name)
        {
            NLog.ILogger nLogLogger = LogManager.GetLogger(name);
            return new PexNLogLogger(nLogLogger);
        }

        public void Start()
        {
            logger.Trace("Starting CrashReporterService");

            directoryMonitor.Start();
            // The monitor starts first so files are collected before the processor loop begins
            // consuming them.
            processorTask = Task.Run(() => directoryMonitor.Processor.Run(tokenSource.Token));
        }

        public void Stop()
        {
            logger.Trace("Stopping CrashReporterService");

            // Stops new files arriving before cancelling, then blocks until the processor task
            // ends.
            directoryMonitor.Stop();
            tokenSource.Cancel();

            // Calling Stop before Start would throw here, because processorTask is only assigned
            // in Start.
            processorTask.Wait();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only managed resources are released; there is no finalizer-path cleanup.
                tokenSource.Dispose();
                directoryMonitor.Dispose();
            }
        }
    }
}
