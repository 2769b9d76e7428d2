/*
 * Builds the crash-folder pipeline from the azureConfig, appConfig and incidentReporting config
 * sections, then runs it. A watcher and a timer-driven poller both look for .dmp and .exception
 * files in CrashDir. They push what they find into the same Events collection, owned by a
 * DirectoryEventProcessor that has one Reporter registered with it. The Reporter holds every
 * uploader added to it. Start runs the processor on a background task, and Stop halts both event
 * sources before cancelling and waiting on that task.
 */
using Quabelix.Azure.Core;
using Quabelix.Azure.KeyVault;
using Quabelix.Azure.Storage;
using Quabelix.CrashReport;
using Quabelix.DirectoryMonitor;
using Quabelix.Logging;
using Quabelix.Logging.NLog;
using Quabelix.MinidumpParser;
using Quabelix.Util;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO.Abstractions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.CrashReporter
{
    public class CrashReporterService : ThreadSafeDisposable
    {
        private const string AzureBlobStorageConnectionStringConfigKey = "storageConnectionString";
        private const string AzureBlobStorageServiceUriConfigKey = "AzureBlobStorageServiceUri";
        private const string AzureBlobStorageSasTokenKeyVaultSecretIdentifierConfigKey = "AzureBlobStorageSasTokenKeyVaultSecretIdentifier";
        private const string UserAssignedManagedIdentityConfigKey = "UserAssignedManagedIdentityClientId";
        // The managed-identity token endpoint; blank means the instance metadata service's own address.
        private const string ImdsTokenEndpointUriConfigKey = "ImdsTokenEndpointUri";
        private readonly DirectoryEventProcessor directoryProcessor;
        private readonly DirectoryWatcher directoryWatcher;
        private readonly DirectoryPoller directoryPoller;
        /// <summary>
        /// Created once here and passed to the incident uploader, and released only in Dispose.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Its token is given to the processor loop in Start and cancelled by Stop to end that
        /// loop.
        /// </summary>
        private readonly CancellationTokenSource tokenSource;

        private readonly ILogger logger;
        /// <summary>
        /// Assigned only in Start, and Stop waits on it, so Stop expects Start to have run first.
        /// </summary>
        private Task processorTask;

        public CrashReporterService()
        {
            NameValueCollection azureConfig = (NameValueCollection)ConfigurationManager.GetSection("azureConfig");
            NameValueCollection appConfig = (NameValueCollection)ConfigurationManager.GetSection("appConfig");
            NameValueCollection incidentReportingConfig = (NameValueCollection)ConfigurationManager.GetSection("incidentReporting");

            FileSystem fileSystem = new FileSystem();

            logger = GetLogger("Quabelix.CrashReporter");
            httpClient = new HttpClient();
            tokenSource = new CancellationTokenSource();

            // The filters split the work: the plain blob uploader and the incident uploader get
            // .exception files, the compressed uploader gets .dmp files, and the watcher and
            // poller observe both types.
            string[] monitoredFiles = new[] { ".exception" };
            string[] monitoredFilesExtra = new[] { ".dmp" };
            string[] monitoredFileTypes = new[] { ".exception" };
            string[] monitoredFileTypesDumpFiles = new[] { ".dmp", ".exception" };

            directoryProcessor = new DirectoryEventProcessor(logger);
            // Watcher and poller write to the same Events collection, so one processor sees files
            // found either way.
            directoryWatcher = new DirectoryWatcher(logger, monitoredFileTypesDumpFiles, directoryProcessor.Events, fileSystem.FileSystemWatcher.CreateNew(appConfig["CrashDir"]));
            // The poller's timer is built with 5 * 60 * 1000, which is 300000.
            directoryPoller = new DirectoryPoller(logger, appConfig["CrashDir"], monitoredFileTypesDumpFiles, directoryProcessor.Events, fileSystem.Directory, fileSystem.File, new TimerWrapper(5 * 60 * 1000));

            Reporter crashReporter = new Reporter(logger, fileSystem.FileStream, fileSystem.File, new FileSystemExceptionDumper(appConfig["CrashDir"], logger), new MinidumpParserFactory());

            AsyncDelayer asyncDelayer = new AsyncDelayer();

            logger.Trace("Setting up AzureBlobUploaders");

            // Resolved once and shared by both blob uploaders, so bad storage settings make the
            // constructor itself throw.
            BlobServiceClientConfig blobServiceClientConfig = GetBlobServiceClientConfig(azureConfig);

            crashReporter.Add(new AzureBlobUploader(logger, fileSystem.FileStream, new BlobServiceClientFactory(new KeyVaultSecretClientFactory()), monitoredFiles, blobServiceClientConfig, azureConfig["storageContainer"], Environment.MachineName));
            crashReporter.Add(new AzureCompressedBlobUploader(logger, fileSystem.FileStream, new BlobServiceClientFactory(new KeyVaultSecretClientFactory()), monitoredFilesExtra, blobServiceClientConfig, azureConfig["storageContainer"], Environment.MachineName));

            // Only the value true, in any letter case, adds the incident uploader, and any other
            // value leaves it out.
            if (string.Equals(incidentReportingConfig["incidentReportingEnabled"], "true", StringComparison.OrdinalIgnoreCase))
            {
                logger.Trace("Setting up AcrUploader");
                crashReporter.Add(new ACRUploader(logger, httpClient, asyncDelayer, fileSystem.FileStream, fileSystem.File, monitoredFileTypes, new Uri(incidentReportingConfig["incidentReportingUrl"]), incidentReportingConfig["installDir"], incidentReportingConfig["versionPath"], incidentReportingConfig["botConfigPath"]));
            }

            // Registration happens before Start so that processing never begins without the
            // reporter.
            directoryProcessor.Register(crashReporter);
        }

        public void Start()
        {
            logger.Trace("Starting CrashReporterService");
            directoryWatcher.Start();
            directoryPoller.Start();

            processorTask = Task.Run(() => directoryProcessor.Run(tokenSource.Token));
        }

        public void Stop()
        {
            logger.Trace("Stopping CrashReporterService");
            // The sources stop first, so no new events arrive while the processor is being
            // cancelled, and Wait blocks until Run returns.
            directoryWatcher.Stop();
            directoryPoller.Stop();

            tokenSource.Cancel();
            processorTask.Wait();
        }

        protected override void Dispose(bool disposing)
        {
            // When called with disposing false, nothing is touched, because the managed members
            // may already have been finalized.
            if (!disposing)
            {
                return;
            }

            httpClient.Dispose();
            tokenSource.Dispose();

            directoryWatcher.Dispose();
            directoryPoller.Dispose();
            directoryProcessor.Dispose();
        }

        private static ILogger GetLogger(string name)
        {
            NLog.ILogger nlogLogger = NLog.LogManager.GetLogger(name);
            return new PexNLogLogger(nlogLogger);
        }

        private static BlobServiceClientConfig GetBlobServiceClientConfig(NameValueCollection azureConfig)
        {
            string storageConnectionString = azureConfig[AzureBlobStorageConnectionStringConfigKey];
            string userAssignedManagedIdentityClientId = azureConfig[UserAssignedManagedIdentityConfigKey];
            // A blank or missing URI becomes null so the second branch can test for it, while a
            // non-blank malformed value makes the Uri constructor throw.
            Uri serviceUri = !string.IsNullOrWhiteSpace(azureConfig[AzureBlobStorageServiceUriConfigKey]) ? new Uri(azureConfig[AzureBlobStorageServiceUriConfigKey]) : null;
            string sasTokenKeyVaultSecretIdentifier = azureConfig[AzureBlobStorageSasTokenKeyVaultSecretIdentifierConfigKey];
            Uri imdsTokenEndpointUri = !string.IsNullOrWhiteSpace(azureConfig[ImdsTokenEndpointUriConfigKey]) ? new Uri(azureConfig[ImdsTokenEndpointUriConfigKey]) : null;

            // A non-blank connection string always wins. Otherwise both a service URI and a Key
            // Vault secret identifier are required. For example, a blank connection string with a
            // URI set and a blank identifier falls through to the exception.
            if (!string.IsNullOrWhiteSpace(storageConnectionString))
            {
                return new BlobServiceClientConfig(new BlobServiceConnectionStringAuthentication(storageConnectionString));
            }
            else if (serviceUri != null && !string.IsNullOrWhiteSpace(sasTokenKeyVaultSecretIdentifier))
            {
                return new BlobServiceClientConfig(new BlobServiceKeyVaultManagedStorageSasDefinitionAuthentication(serviceUri, sasTokenKeyVaultSecretIdentifier, new KeyVaultImdsManagedIdentityAuthentication(userAssignedManagedIdentityClientId, imdsTokenEndpointUri)));
            }

            throw new ArgumentException("No suitable Azure Blob Service configuration found", nameof(azureConfig));
        }
    }
}
