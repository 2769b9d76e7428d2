/*
 * Returns the blob endpoint URI that a BlobServiceClient derives from a connection string,
 * constructing the client only to read that URI.
 */
using Azure.Storage.Blobs;
using System;

namespace Quabelix.Azure.Storage
{
    public static class BlobServiceUtil
    {
        public static Uri GetBlobServiceEndpointUriFromConnectionString(string connectionString)
        {
            var client = new BlobServiceClient(connectionString);
            return client.Uri;
        }
    }
}
