/*
 * Blob service authentication by storage connection string. The string is only null-checked here,
 * and its format is first checked when BlobServiceClientFactory passes it to the BlobServiceClient
 * constructor.
 */
using System;

namespace Quabelix.Azure.Storage
{
    public class BlobServiceConnectionStringAuthentication : BlobServiceAuthentication
    {
        public BlobServiceConnectionStringAuthentication(string connectionString)
            : base(BlobServiceAuthenticationMethod.ConnectionString)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        public string ConnectionString { get; }
    }
}
