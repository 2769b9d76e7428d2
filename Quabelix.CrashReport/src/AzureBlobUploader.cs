/*
 * Copies a local file into an Azure blob container as a block blob, creating the container if it
 * does not exist. The blob name adds a UTC timestamp to the file name, and an existing blob with
 * that name is left untouched. Storage request failures are logged and returned as false, while
 * other exceptions reach the caller.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using Quabelix.Azure.Storage;
using Quabelix.Logging;

namespace Quabelix.CrashReport
{
	public class AzureBlobUploader : AbstractUploaderBase
	{
		private readonly string containerName;
		private readonly string blobPrefix;
		private readonly IFileStreamFactory fileStreamFactory;
		private readonly BlobServiceClient blobServiceClient;

		public AzureBlobUploader(ILogger logger, IFileStreamFactory fileStreamFactory, IBlobServiceClientFactory blobServiceClientFactory, string[] extensions, BlobServiceClientConfig blobServiceClientConfig, string containerName, string blobPrefix)
			: base(extensions)
		{
			if (blobServiceClientFactory == null)
			{
				throw new ArgumentNullException(nameof(blobServiceClientFactory));
			}

			if (blobServiceClientConfig == null)
			{
				throw new ArgumentNullException(nameof(blobServiceClientConfig));
			}

			this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.fileStreamFactory = fileStreamFactory ?? throw new ArgumentNullException(nameof(fileStreamFactory));
			if (string.IsNullOrWhiteSpace(containerName)) throw new ArgumentNullException(nameof(containerName));
			this.containerName = containerName;
			this.blobPrefix = blobPrefix;
			this.blobServiceClient = blobServiceClientFactory.GetBlobServiceClient(blobServiceClientConfig);
		}

		private ILogger Logger { get; }

		public override async Task<bool> UploadAsync(string path)
		{
			try
			{
				BlobContainerClient container = blobServiceClient.GetBlobContainerClient(containerName);
				await container.CreateIfNotExistsAsync().ConfigureAwait(false);

				// For example, path app.dmp with prefix "crashes" gives
				// crashes\app-<yyyyMMddHHmmss>.dmp on Windows. The stamp has one-second
				// resolution.
				BlockBlobClient cloudBlockBlob = container.GetBlockBlobClient(Path.Combine(blobPrefix, $"{Path.GetFileNameWithoutExtension(path)}-{DateTime.UtcNow:yyyyMMddHHmmss}{Path.GetExtension(path)}"));

				Response<bool> exists = await cloudBlockBlob.ExistsAsync().ConfigureAwait(false);

				// If a blob with this name already exists, nothing is uploaded and the method
				// still returns true.
				if (!exists)
				{
					using (Stream fs = fileStreamFactory.Create(path, FileMode.Open))
					{
						await cloudBlockBlob.UploadAsync(fs).ConfigureAwait(false);
					}
				}
			}
			catch (RequestFailedException ex)
			{
				// Only RequestFailedException is caught here, so a missing local file or a null
				// prefix throws past this handler.
				Logger.Error()
					.Message("Azure storage account upload failed")
					.Set("FileName", Path.GetFileName(path))
					.Exception(ex)
					.Write();
				return false;
			}

			Logger.Trace().Message("Uploaded file to azure container")
				.Set("Filename", Path.GetFileName(path))
				.Write();
			return true;
		}
	}
}
