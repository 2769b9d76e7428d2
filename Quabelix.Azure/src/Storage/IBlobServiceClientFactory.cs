/*
 * Declares how callers get a BlobServiceClient from its configuration.
 */
using Azure.Storage.Blobs;

namespace Quabelix.Azure.Storage
{
    public interface IBlobServiceClientFactory
    {
        BlobServiceClient GetBlobServiceClient(BlobServiceClientConfig config);
    }
}
