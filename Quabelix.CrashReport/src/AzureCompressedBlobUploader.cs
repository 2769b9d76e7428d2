/*
 * Uploads a local file into an Azure container as a zip archive holding that one file, written
 * into an append blob. The blob name is the file name with a UTC timestamp and an added .zip,
 * while the archive entry keeps the original file name. The zip is streamed straight into the
 * blob's write stream, so nothing is staged on disk. Storage failures are logged and give false,
 * and if a blob of the same name already exists the upload is skipped and true is returned.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using Quabelix.Azure.Storage;
using Quabelix.Logging;

namespace Quabelix.CrashReport
{
	public class AzureCompressedBlobUploader : AbstractUploaderBase
	{
		private const string ZipExtension = ".zip";
		private readonly string containerName;
		private readonly string blobPrefix;
		private readonly IFileStreamFactory fileStreamFactory;
		private readonly BlobServiceClient blobServiceClient;

		public AzureCompressedBlobUploader(ILogger logger, IFileStreamFactory fileStreamFactory, IBlobServiceClientFactory blobServiceClientFactory, string[] extensions, BlobServiceClientConfig blobServiceClientConfig, string container, string blobPrefix) : base(extensions)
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
			if (string.IsNullOrWhiteSpace(container)) throw new ArgumentNullException(nameof(container));
			this.containerName = container;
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

				// For example, app.dmp becomes app-<yyyyMMddHHmmss>.dmp.zip under the prefix.
				var blobFileName = $"{Path.GetFileNameWithoutExtension(path)}-{DateTime.UtcNow:yyyyMMddHHmmss}{Path.GetExtension(path)}{ZipExtension}";
				AppendBlobClient compressedBlob = container.GetAppendBlobClient(Path.Combine(blobPrefix, blobFileName));

				Response<bool> exists = await compressedBlob.ExistsAsync().ConfigureAwait(false);

				if (!exists)
				{
					// true overwrites. This using disposes the blob stream after the archive,
					// which flushes the remaining written data into the blob.
					using (Stream compressedBlobStream = await compressedBlob.OpenWriteAsync(true).ConfigureAwait(false))
					{
						try
						{
							// leaveOpen true keeps the blob stream open when the archive is
							// disposed. Disposing the archive writes the zip's central directory,
							// so it must finish before the blob stream closes.
							using (var archive = new ZipArchive(compressedBlobStream, ZipArchiveMode.Create, true))
							using (Stream fs = fileStreamFactory.Create(path, FileMode.Open))
							{
								ZipArchiveEntry compressedFile = archive.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
								using (Stream entryStream = compressedFile.Open())
								{
									await fs.CopyToAsync(entryStream).ConfigureAwait(false);
								}
							}
						}
						catch (RequestFailedException ex)
						{
							// Catches storage failures raised while the archive is written and
							// flushed into the blob.
							Logger.Error()
								.Message("Azure storage account upload failed")
								.Set("FileName", Path.GetFileName(path))
								.Exception(ex)
								.Write();
							return false;
						}

						Logger.Trace("Disposing blob stream");
					}
				}
			}
			catch (RequestFailedException ex)
			{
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
