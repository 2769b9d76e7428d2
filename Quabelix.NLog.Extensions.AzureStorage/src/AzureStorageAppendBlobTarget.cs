/*
 * Writes NLog events to Azure Storage append blobs, with the container and blob names rendered for
 * each event from layouts. Each write gets a BlobServiceClient that is built once from the
 * connection info and then reused, renders the message through the target's Layout, and appends
 * the text as one block; batched writes group events by rendered path, so each blob gets one block
 * per group. The append is tried first, and only when the service reports a missing container or
 * blob are they created and the append retried once. InitializeTarget validates the connection
 * info before any write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;
using Quabelix.Azure.Storage;
using Quabelix.Util;
using Quabelix.NLog.Extensions.AzureStorage.Config;
using System.Text;
using Azure.Storage.Blobs.Specialized;

namespace Quabelix.NLog.Extensions.AzureStorage
{
    /// <summary>
    /// NLog configuration refers to this target by the string in the attribute, not by the class
    /// name.
    /// </summary>
    [Target("PexAzureStorageAppendBlob")]
    public class AzureStorageAppendBlobTarget : TargetWithLayout
    {
        /// <summary>
        /// Turns a BlobServiceClientConfig into a client; injectable, while the parameterless
        /// constructor supplies a default factory backed by a Key Vault secret client factory.
        /// </summary>
        private readonly IBlobServiceClientFactory blobServiceClientFactory;

        /// <summary>
        /// Filled lazily on the first write by GetBlobServiceClient and not reset in this class, so
        /// settings rendered for the first event serve all later events.
        /// </summary>
        private BlobServiceClientConfig cachedBlobServiceClientConfig;
        private BlobServiceClient cachedBlobServiceClient;

        /// <summary>
        /// Required; NLog fills its single list through nested connectionString or
        /// keyVaultManagedStorageSasDefinition elements, and exactly one element is accepted.
        /// </summary>
        [RequiredParameter]
        public BlobServiceConnectionInfo AzureBlobStorageConnectionInfo { get; } = new BlobServiceConnectionInfo();

        /// <summary>
        /// Used only by the two-argument AppendTextToBlobSync to turn the rendered text into the
        /// bytes of the appended block.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public AzureStorageAppendBlobTarget(IBlobServiceClientFactory blobServiceClientFactory)
        {
            this.blobServiceClientFactory = blobServiceClientFactory;
        }

        public AzureStorageAppendBlobTarget() : this(new BlobServiceClientFactory(new Quabelix.Azure.KeyVault.KeyVaultSecretClientFactory()))
        {
        }

        /// <summary>
        /// Rendered per event together with BlobName, so different events can go to different
        /// containers and blobs.
        /// </summary>
        [RequiredParameter]
        public SimpleLayout ContainerName { get; set; }

        [RequiredParameter]
        public SimpleLayout BlobName { get; set; }

        protected override void InitializeTarget()
        {
            base.InitializeTarget();

            // Throws NLogConfigurationException at startup if the element count is not exactly one
            // or the chosen element lacks required settings, rather than failing on the first
            // write.
            AzureBlobStorageConnectionInfo.ValidateConfig();
        }

        protected override void CloseTarget()
        {
        }

        /// <summary>
        /// Single-event path; a failure from the append is logged internally and then propagates to
        /// NLog.
        /// </summary>
        protected override void Write(LogEventInfo logEvent)
        {

            BlobServiceClient blobServiceClient = GetBlobServiceClient(logEvent);

            string formattedMessage = GetFormattedMessage(logEvent);

            (string containerName, string blobName) = GetBlobPathForLogEvent(logEvent);

            AppendTextToBlobSync(blobServiceClient, containerName, blobName, formattedMessage);
        }

        /// <summary>
        /// Example: events A and B rendering to ("logs", "app.log") and C to ("logs", "web.log")
        /// form two groups and two appends, A+B concatenated in order, then C. Continuations get
        /// null only after their group's append returns; if an append throws, the loop ends and
        /// later groups are neither written nor continued here.
        /// </summary>
        protected override void Write(IList<AsyncLogEventInfo> asyncLogEvents)
        {
            if (asyncLogEvents == null || asyncLogEvents.Count == 0)
            {
                return;
            }

            // The client is resolved from the first event only; since it is cached, later events
            // in the batch could not change it anyway.
            BlobServiceClient blobServiceClient = GetBlobServiceClient(asyncLogEvents[0].LogEvent);

            // The key is the (container, blob) value tuple, so equal name pairs share one group,
            // and GroupBy keeps the events' original order within each group.
            Dictionary<(string containerName, string blobName), List<AsyncLogEventInfo>> groupedEvents = asyncLogEvents
                .GroupBy(asyncLogEvent => GetBlobPathForLogEvent(asyncLogEvent.LogEvent))
                .ToDictionary(grouping => grouping.Key, grouping => grouping.ToList());

            foreach ((var (containerName, blobName), List<AsyncLogEventInfo> logEvents) in groupedEvents)
            {
                var logDataBuilder = new StringBuilder();

                foreach (AsyncLogEventInfo logEvent in logEvents)
                {
                    string formattedMessage = GetFormattedMessage(logEvent.LogEvent);
                    // Messages are joined with no separator, so any line break must come from the
                    // Layout itself.
                    logDataBuilder.Append(formattedMessage);
                }

                string logData = logDataBuilder.ToString();

                AppendTextToBlobSync(blobServiceClient, containerName, blobName, logData);

                foreach (AsyncLogEventInfo logEvent in logEvents)
                {
                    // A null exception tells NLog this event was written successfully.
                    logEvent.Continuation(null);
                }
            }
        }

        private void AppendTextToBlobSync(AppendBlobClient appendBlobClient, string logData)
        {
            // The whole text is encoded in memory and sent as one append block.
            using (var stream = new MemoryStream(this.Encoding.GetBytes(logData)))
            {
                appendBlobClient.AppendBlock(stream);
            }
        }

        private (string containerName, string blobName) GetBlobPathForLogEvent(LogEventInfo logEvent)
        {
            // Both layouts render against the same event; the pair is also the grouping key in
            // batch writes.
            var containerName = ContainerName.Render(logEvent);
            var blobName = BlobName.Render(logEvent);

            return (containerName, blobName);
        }

        private BlobServiceClient GetBlobServiceClient(LogEventInfo logEvent)
        {
            // The config is rendered against whichever event arrives first; connection settings
            // that depend on event data are not re-rendered for later events.
            if (cachedBlobServiceClientConfig == null)
            {
                // Client config doesn't change often (depends only on "azureBlobStorageConnectionInfo" field). Cache it to avoid reading KV secret on every log event
                cachedBlobServiceClientConfig = AzureBlobStorageConnectionInfo.GetBlobServiceClientConfig(logEvent);
            }

            if (cachedBlobServiceClient == null)
            {
                // Create an instance of the storage client itself
                cachedBlobServiceClient = blobServiceClientFactory.GetBlobServiceClient(cachedBlobServiceClientConfig);
            }

            return cachedBlobServiceClient;
        }

        private string GetFormattedMessage(LogEventInfo logEvent)
        {
            // Layout is inherited from TargetWithLayout.
            return Layout.Render(logEvent);
        }

        // Append text to a log blob. Does retries and handles errors.
        private void AppendTextToBlobSync(BlobServiceClient blobServiceClient, string containerName, string blobName, String logData)
        {
            // Getting the container and blob clients makes no service call; the first network
            // request is the append itself.
            BlobContainerClient blobContainerClient = blobServiceClient.GetBlobContainerClient(containerName);
            AppendBlobClient appendBlobClient = blobContainerClient.GetAppendBlobClient(blobName);

            try
            {
                // The filter lets only ContainerNotFound and BlobNotFound into the create path;
                // any other failure goes straight to the outer handler.
                try
                {
                    // Try appending block directly
                    AppendTextToBlobSync(appendBlobClient, logData);
                }
                catch (RequestFailedException e) when ((BlobErrorCode)e.ErrorCode == BlobErrorCode.ContainerNotFound || (BlobErrorCode)e.ErrorCode == BlobErrorCode.BlobNotFound)
                {
                    // Couldn't append block because container or blob doesn't exist. Create container and blob and then retry
                    if ((BlobErrorCode)e.ErrorCode == BlobErrorCode.ContainerNotFound)
                    {
                        // Created only when the container is missing, with no anonymous public
                        // access.
                        blobContainerClient.CreateIfNotExists(PublicAccessType.None);
                    }

                    // Needed for both error codes, since a new container holds no blob;
                    // CreateIfNotExists does not fail if another writer created the blob
                    // meanwhile.
                    appendBlobClient.CreateIfNotExists();

                    // Retried once; a failure here is not caught by the inner filter and reaches
                    // the outer handler.
                    AppendTextToBlobSync(appendBlobClient, logData);
                }
            }
            catch (Exception e)
            {
                // The target's ToString identifies it in NLog's internal log; the bare throw then
                // rethrows with the original stack trace.
                InternalLogger.Warn(e, "{0}: Failed to append text to blob", ToString());
                throw;
            }
        }
    }
}
