/*
 * Logs an exception and also writes it as an indented JSON file into a crash directory, where the
 * upload side later reads it. The file holds the exception's text, its serialized form, the entry
 * assembly location, the command line and the working directory. The constructors chain down to
 * the one taking IPath, IFile and IDirectory, which are built from a real FileSystem when not
 * given. The logger-only constructor reads the directory from the CrashDir app setting.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Abstractions;
using System.Reflection;
using Newtonsoft.Json;
using Quabelix.Logging;

namespace Quabelix.CrashReport
{
	public class FileSystemExceptionDumper : IExceptionDumper
	{
		private readonly string crashDirectory;
		private readonly IPath path;
		private readonly IFile file;
		private readonly IDirectory directory;
		private readonly ILogger logger;

		public FileSystemExceptionDumper(string crashDirectory, IPath path, IFile file, IDirectory directory, ILogger logger)
		{
			this.crashDirectory = crashDirectory ?? throw new ArgumentNullException(nameof(crashDirectory));
			this.path = path ?? throw new ArgumentNullException(nameof(path));
			this.file = file ?? throw new ArgumentNullException(nameof(file));
			this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public FileSystemExceptionDumper(string crashDirectory, ILogger logger) : this(crashDirectory, new FileSystem(), logger)
		{
			
		}

		/// <summary>
		/// A missing CrashDir setting gives null, which the chained constructor rejects with
		/// ArgumentNullException.
		/// </summary>
		public FileSystemExceptionDumper(ILogger logger) : this(ConfigurationManager.AppSettings["CrashDir"], new FileSystem(), logger)
		{
		}
		
		private FileSystemExceptionDumper(string crashDirectory, IFileSystem fileSystem, ILogger logger) : this(crashDirectory, new PathWrapper(fileSystem), new FileWrapper(fileSystem), new DirectoryWrapper(fileSystem), logger)
		{

		}

		public void DumpFatalException(string message, Exception ex)
		{
			logger.Fatal().Message(message).Exception(ex).Write();

			WriteExceptionFile(ex);
		}

		public void DumpException(string message, Exception ex)
		{
			logger.Warn().Message(message).Exception(ex).Write();

			WriteExceptionFile(ex);
		}

        public void DumpException(string message, Exception ex, string filename)
        {
            logger.Warn().Message(message).Exception(ex).Write();

            WriteExceptionFile(ex, filename);
        }

		private void WriteExceptionFile(Exception ex, string name = null)
		{
			// If the crash directory does not exist, the exception is only logged: no file is
			// written and the directory is not created.
			if (!directory.Exists(crashDirectory))
			{
				return;
			}

			try
			{
				string now = DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
				// A given name is used as the whole path and is not joined with the crash
				// directory. Default names have one-second resolution, so two dumps in the same
				// second write to the same file and the second replaces the first.
				string fileName = name ?? path.Combine(this.crashDirectory, now + ".exception");
				StreamWriter streamWriter = file.CreateText(fileName);
				using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
				{
					JsonSerializer serializer = JsonSerializer.CreateDefault();
					jsonWriter.Formatting = Formatting.Indented;
					jsonWriter.WriteStartObject();
					jsonWriter.WritePropertyName("ExceptionToString");
					jsonWriter.WriteValue(ex.ToString());
					jsonWriter.WritePropertyName("Exception");
					serializer.Serialize(jsonWriter, ex);
					jsonWriter.WritePropertyName("CodeBase");
					jsonWriter.WriteValue(Assembly.GetEntryAssembly()?.CodeBase);
					jsonWriter.WritePropertyName("CommandLine");
					jsonWriter.WriteValue(Environment.CommandLine);
					jsonWriter.WritePropertyName("CurrentDirectory");
					jsonWriter.WriteValue(Environment.CurrentDirectory);
					jsonWriter.WriteEndObject();
				}
			}
			catch (Exception ex2)
			{
				// Write failures are logged and swallowed, so a failed file write does not throw
				// to the caller.
				logger.Warn().Message("Failed to dump exception (ignored)").Exception(ex2).Write();
			}
		}
	}
}
