using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Azure.Cosmos.Table;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Quabelix.NLog.Extensions.AzureStorage
{
    [Target("PexAzureStorageTable")]
    public class AzureStorageTableTarget : TargetWithContext
    {
        const int MaximumTableEntitiesPerBatchOperation = 100;

        CloudTable cloudTable;

        /// <summary>
        ///     Gets or sets the connection string to the Azure Table Storage.
        /// </summary>
        [RequiredParameter]
        public string ConnectionString { get; set; }

        /// <summary>
        ///     Gets or sets the table name in the Azure Table Storage.
        /// </summary>
        [RequiredParameter]
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the value which will set a PartitionKey in the Azure Table Storage.
        /// </summary>
        [RequiredParameter]
        public SimpleLayout PartitionKey { get; set; }

        /// <summary>
        /// Gets or sets the value which will set a RowKey in the Azure Table Storage.
        /// </summary>
        [RequiredParameter]
        public SimpleLayout RowKey { get; set; }

        /// <summary>
        ///     Gets a list of extra attributes which are rendered and stored
        ///     as additional properties of each table entity.
        /// </summary>
        [ArrayParameter(typeof(SimpleAttributeList), "extraProperties")]
        public IList<SimpleAttributeList> ExtraProperties { get; } = new List<SimpleAttributeList>();

        protected override void InitializeTarget()
        {
            base.InitializeTarget();

            var storageAccount = CloudStorageAccount.Parse(ConnectionString);
            var tableClient = storageAccount.CreateCloudTableClient();
            cloudTable = tableClient.GetTableReference(TableName);
            cloudTable.CreateIfNotExists();
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (cloudTable == null)
                return;

            var partitionKey = GetPartitionKeyForLogEvent(logEvent);
            var rowKey = GetRowKeyForLogEvent(logEvent);

            var tableEntity = GetTableEntityFromLogEventInfo(logEvent, partitionKey, rowKey);
            InsertSingleTableEntitySync(tableEntity);
        }

        protected override void Write(IList<AsyncLogEventInfo> asyncLogEvents)
        {
            if (cloudTable == null)
            {
                foreach (var asyncLogEvent in asyncLogEvents)
                {
                    // all exceptions are set to null to show the log events were written without any problem
                    asyncLogEvent.Continuation(null);
                }

                return;
            }

            // group by partition key
            var groupedByPartitionKeyDictionary = asyncLogEvents
                .GroupBy(asyncLogEvent => GetPartitionKeyForLogEvent(asyncLogEvent.LogEvent))
                .ToDictionary(grouping => grouping.Key, grouping => grouping.ToList());

            foreach (var partition in groupedByPartitionKeyDictionary)
            {
                // group batches in chunks for maximum size of 100 because that's the maximum size of Azure's batch operation
                var partitionAsyncLogEventsBatches = partition.Value
                    .Select((entry, i) => (entry, i))
                    .GroupBy(tuple => tuple.i / MaximumTableEntitiesPerBatchOperation)
                    .Select(grouping => grouping.Select(tuple => tuple.entry).ToList())
                    .Select(asyncLogEventList => (partition.Key, asyncLogEventList));

                foreach (var (partitionKey, asyncLogEventList) in partitionAsyncLogEventsBatches)
                {
                    var batchTableEntities = asyncLogEventList
                        .Select(asyncLogEvent =>
                        {
                            var logEvent = asyncLogEvent.LogEvent;
                            var rowKey = GetRowKeyForLogEvent(logEvent);

                            return GetTableEntityFromLogEventInfo(logEvent, partitionKey, rowKey);
                        })
                        .ToList();

                    InsertTableEntityBatchSync(batchTableEntities);

                    foreach (var asyncLogEvent in asyncLogEventList)
                    {
                        // all exceptions are set to null to show the log events were written without any problem
                        asyncLogEvent.Continuation(null);
                    }
                }
            }
        }

        static bool IsReservedPropertyName(string propertyName)
        {
            return propertyName == "PartitionKey"
                || propertyName == "RowKey"
                || propertyName == "Timestamp"
                || propertyName == "ETag";
        }

        ITableEntity GetTableEntityFromLogEventInfo(LogEventInfo logEvent, string partitionKey, string rowKey)
        {
            var data = new Dictionary<string, object>
            {
                ["LogTimeStamp"] = logEvent.TimeStamp.ToUniversalTime().ToString("o", DateTimeFormatInfo.InvariantInfo),
                ["Level"] = logEvent.Level.Name,
                ["LoggerName"] = logEvent.LoggerName,
                ["Message"] = logEvent.FormattedMessage,
                ["MessageWithLayout"] = Layout.Render(logEvent),
            };

            var usedKeys = new HashSet<string>(data.Keys);
            foreach (var propertyList in ExtraProperties)
            {
                foreach (var attribute in propertyList.Attributes)
                {
                    var name = attribute.Name;
                    var value = attribute.Layout.Render(logEvent);

                    if (!attribute.IncludeEmptyValue && string.IsNullOrEmpty(value))
                        continue;

                    if (usedKeys.Contains(name) || IsReservedPropertyName(name))
                        name = string.Format(CultureInfo.InvariantCulture, "_{0}", name);
                    data[name] = value;
                    usedKeys.Add(name);
                }
            }

            var defaultCultureInfo = logEvent.FormatProvider;
            if (defaultCultureInfo == null && LoggingConfiguration != null)
                defaultCultureInfo = LoggingConfiguration.DefaultCultureInfo;
            foreach (var property in GetAllProperties(logEvent))
            {
                var name = property.Key;
                var value = Convert.ToString(property.Value, defaultCultureInfo);

                if (usedKeys.Contains(name) || IsReservedPropertyName(name))
                    name = string.Format(CultureInfo.InvariantCulture, "_{0}", name);
                data[name] = value;
            }

            return new DictionaryBasedTableEntity(partitionKey, rowKey, data);
        }

        string GetPartitionKeyForLogEvent(LogEventInfo logEvent)
        {
            return PartitionKey.Render(logEvent);
        }

        string GetRowKeyForLogEvent(LogEventInfo logEvent)
        {
            return RowKey.Render(logEvent);
        }

        void InsertSingleTableEntitySync(ITableEntity tableEntity)
        {
            var insertOperation = TableOperation.Insert(tableEntity);
            try
            {
                cloudTable.Execute(insertOperation);
            }
            catch (StorageException exception)
            {
                InternalLogger.Error(exception, "Failed to write log event to Azure Table Storage");
            }
        }

        void InsertTableEntityBatchSync(List<ITableEntity> tableEntities)
        {
            var batchOperation = new TableBatchOperation();
            foreach (var tableEntity in tableEntities)
                batchOperation.Insert(tableEntity);
            try
            {
                cloudTable.ExecuteBatch(batchOperation);
            }
            catch (StorageException exception) // should never happen because partition keys are checked in the Write(IList<AsyncLogEventInfo> asyncLogEvents) method
            {
                InternalLogger.Error(exception, "Failed to write batched log events to Azure Table Storage");
                // batch operation failed so let's insert records one by one instead
                foreach (var tableEntity in tableEntities)
                    InsertSingleTableEntitySync(tableEntity);
            }
        }

    }
}
