/*
 * Configures the project's NLog Azure storage targets from XML strings and checks what lands in
 * azurite: log lines appended to a blob, 150 buffered events written as table rows,
 * identifier-only property names on a table entity, and configs the append-blob target must
 * refuse. LoadConfig wraps each target fragment in a full NLog document with one rule to the
 * target named t, and the Key Vault tests use it as well. Every test uses a fresh container or
 * table name so runs do not mix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Azure.Storage.Blobs;
using Microsoft.Azure.Cosmos.Table;
using NLog;
using NLog.Config;
using Quabelix.NLog.Extensions.AzureStorage;
using Xunit;

namespace Quabelix.Tests
{
    // Jobs 16-17: the NLog targets of 004 configured from NLog XML, writing to azurite on 127.0.0.1.
    [Collection("NLog configuration")] // NLog's item factory is global: configs are not loaded side by side
    public class AzureStorageTargetTests
    {
        private const string Azurite = "UseDevelopmentStorage=true";

        /// <summary>
        /// Builds the document with the extension assembly loaded and a rule sending Info and above
        /// from every logger to target t, so each fragment must name its outer target t.
        /// ThrowConfigExceptions makes a bad fragment throw.
        /// </summary>
        internal static LogFactory LoadConfig(string targets)
        {
            var factory = new LogFactory { ThrowConfigExceptions = true };
            string xml = $@"<nlog xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <extensions><add assembly=""Quabelix.NLog.Extensions.AzureStorage"" /></extensions>
  <targets>{targets}</targets>
  <rules><logger name=""*"" minlevel=""Info"" writeTo=""t"" /></rules>
</nlog>";
            // The factory is passed in so the configuration belongs to this LogFactory; no file
            // name is given because the XML comes from a string.
            factory.Configuration = new XmlLoggingConfiguration(XmlReader.Create(new StringReader(xml)), null, factory);
            return factory;
        }

        [Fact]
        public void AppendBlobTargetAppendsLogLinesToABlob()
        {
            string container = "logs-" + Guid.NewGuid().ToString("N");
            // blobName holds ${logger}, so events from logger calls go to calls/gateway.log; the
            // layout ends each line with a newline.
            LogFactory factory = LoadConfig($@"
    <target xsi:type=""PexAzureStorageAppendBlob"" name=""t"" containerName=""{container}"" blobName=""${{logger}}/gateway.log"" layout=""${{level}} ${{message}}${{newline}}"">
      <azureBlobStorageConnectionInfo><connectionString connectionString=""{Azurite}"" /></azureBlobStorageConnectionInfo>
    </target>");

            Logger logger = factory.GetLogger("calls");
            logger.Info("call started");
            logger.Warn("call dropped");
            // Flush before reading so both appends have reached the blob.
            factory.Flush();

            string text = new BlobServiceClient(Azurite).GetBlobContainerClient(container).GetBlobClient("calls/gateway.log").DownloadContent().Value.Content.ToString();
            Assert.Equal("Info call started" + Environment.NewLine + "Warn call dropped" + Environment.NewLine, text);
            factory.Shutdown();
        }

        [Fact]
        public void TableTargetWritesRowsInBatchesPast100()
        {
            string table = "logs" + Guid.NewGuid().ToString("N");
            // The buffering wrapper of 150 holds every event until Flush, so the table target
            // receives all 150 together; an Azure Table batch takes at most 100 entities, so the
            // write has to span more than one batch.
            LogFactory factory = LoadConfig($@"
    <target xsi:type=""BufferingWrapper"" name=""t"" bufferSize=""150"">
      <target xsi:type=""PexAzureStorageTable"" connectionString=""{Azurite}"" tableName=""{table}"" partitionKey=""${{logger}}"" rowKey=""${{event-properties:n}}"" layout=""${{message}}"" includeEventProperties=""true"">
        <extraProperties><properties><attribute name=""Level"" layout=""${{level}}"" /><attribute name=""Node"" layout=""node-1"" /></properties></extraProperties>
      </target>
    </target>");

            Logger logger = factory.GetLogger("calls");
            for (int i = 0; i < 150; i++)
            {
                var logEvent = new LogEventInfo(LogLevel.Info, "calls", null, "call {0}", new object[] { i });
                // The row key is the zero-padded index, so event 42 gets row key 042 and the
                // lookup below finds exactly one row.
                logEvent.Properties["n"] = i.ToString("D3");
                logEvent.Properties["CallId"] = "c" + i;
                // Node is set on the event as well as in extraProperties, to pin down which of the
                // two keeps the plain column name.
                logEvent.Properties["Node"] = "event-node";
                logger.Log(logEvent);
            }

            factory.Flush();

            CloudTable cloudTable = CloudStorageAccount.Parse(Azurite).CreateCloudTableClient().GetTableReference(table);
            List<DynamicTableEntity> rows = cloudTable.ExecuteQuery(new TableQuery<DynamicTableEntity>()).ToList();
            Assert.Equal(150, rows.Count);
            // The assertions fix the naming: extraProperties Level and Node keep their names, the
            // event's own Node moves to _Node, Level also appears as _Level, and CallId comes
            // through as is because includeEventProperties is true.
            DynamicTableEntity row = rows.Single(r => r.RowKey == "042");
            Assert.Equal("calls", row.PartitionKey);
            Assert.Equal("call 42", row.Properties["Message"].StringValue);
            Assert.Equal("Info", row.Properties["Level"].StringValue);
            Assert.Equal("Info", row.Properties["_Level"].StringValue);
            Assert.Equal("node-1", row.Properties["Node"].StringValue);
            Assert.Equal("event-node", row.Properties["_Node"].StringValue);
            Assert.Equal("c42", row.Properties["CallId"].StringValue);
            factory.Shutdown();
        }

        /// <summary>
        /// Kept names start with a letter or an underscore and go on with letters, digits or
        /// underscores; a leading digit, a hyphen or a space drops the property.
        /// </summary>
        [Theory]
        [InlineData("Call_Id", true)]
        [InlineData("_x1", true)]
        [InlineData("1x", false)]
        [InlineData("call-id", false)]
        [InlineData("call id", false)]
        public void TableEntityKeepsOnlyPropertiesNamedLikeIdentifiers(string name, bool kept)
        {
            // The second property has a 256-character name and is expected to be dropped in every
            // case, so the result holds at most the name under test.
            var entity = new DictionaryBasedTableEntity("p", "r", new Dictionary<string, object> { [name] = "v", [new string('a', 256)] = "too long" });

            // WriteEntity is called with a null operation context; the keys it returns are the
            // columns that would be stored.
            IDictionary<string, EntityProperty> properties = entity.WriteEntity(null);

            Assert.Equal(kept ? new[] { name } : new string[0], properties.Keys.ToArray());
        }

        /// <summary>
        /// Each case is a connection-info body the target must refuse at load time: none at all,
        /// two connection strings, and a Key Vault SAS definition with only the attributes shown.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("<connectionString connectionString=\"UseDevelopmentStorage=true\" /><connectionString connectionString=\"UseDevelopmentStorage=true\" />")]
        [InlineData("<keyVaultManagedStorageSasDefinition blobServiceUrl=\"http://127.0.0.1:10000/devstoreaccount1\" sasTokenSecretIdentifier=\"https://127.0.0.1/secrets/a-b\" authMethod=\"ClientSecret\" azureAdAuthority=\"https://127.0.0.1/\" clientId=\"app\" clientSecret=\"s\" />")]
        public void AppendBlobTargetRefusesConnectionInfoItCannotUse(string connectionInfo)
        {
            // The exception comes out of LoadConfig itself, because ThrowConfigExceptions is set
            // there.
            Assert.Throws<NLogConfigurationException>(() => LoadConfig($@"
    <target xsi:type=""PexAzureStorageAppendBlob"" name=""t"" containerName=""c"" blobName=""b"">
      <azureBlobStorageConnectionInfo>{connectionInfo}</azureBlobStorageConnectionInfo>
    </target>"));
        }
    }
}
