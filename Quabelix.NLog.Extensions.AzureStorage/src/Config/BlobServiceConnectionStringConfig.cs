/*
 * Authenticates with a connection string given as an NLog layout. ValidateConfig checks only the
 * unrendered text, while GetBlobServiceAuthentication renders it for the event and rejects an
 * empty result.
 */
using System.Net.Http;
using NLog;
using NLog.Config;
using Quabelix.Azure.Storage;

namespace Quabelix.NLog.Extensions.AzureStorage.Config
{
    [NLogConfigurationItem]
    public class BlobServiceConnectionStringConfig: BlobServiceConnectionConfig
    {
        [RequiredParameter]
        public global::NLog.Layouts.SimpleLayout ConnectionString { get; set; }

        public override void ValidateConfig()
        {
            // Checks the layout text before rendering, so a layout that renders empty passes here
            // and fails only when rendered.
            if (string.IsNullOrEmpty(ConnectionString.OriginalText))
            {
                throw new NLogConfigurationException("Missing connection string for connectionString authentication.");
            }
        }

        public override BlobServiceAuthentication GetBlobServiceAuthentication(LogEventInfo logEventInfo)
        {
            var connectionString = ConnectionString.Render(logEventInfo);
            // Rendered value is checked again because a layout can render empty for a given event.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new NLogConfigurationException("Missing connection string for connectionString authentication.");
            }

            return new BlobServiceConnectionStringAuthentication(connectionString);
        }
    }
}
