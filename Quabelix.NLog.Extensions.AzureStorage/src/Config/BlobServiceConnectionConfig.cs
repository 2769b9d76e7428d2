using NLog;
using NLog.Config;
using Quabelix.Azure.Storage;

namespace Quabelix.NLog.Extensions.AzureStorage.Config
{
    public abstract class BlobServiceConnectionConfig
    {
        public abstract BlobServiceAuthentication GetBlobServiceAuthentication(LogEventInfo logEventInfo);

        /// <remarks>
        /// Property is exposed as NLog field <see cref="BlobServiceConnectionInfo.ConnectionString"/>.
        /// If you add/rename/remove any properties, make sure to also update <see cref="BlobServiceConnectionInfo.ConnectionString"/>!
        /// </remarks>
        public bool DangerousDisableHttpsVerificationForTesting { get; set; }

        public virtual void ValidateConfig()
        {
        }
    }
}
