/*
 * Handles one crash file at a given path: it waits until the file can be opened, writes a sibling
 * .exception file for .dmp minidumps with no clr.dll module, then sends the file to each
 * registered uploader whose extension matches. The file is deleted only when those uploads all
 * report success. Uploaders are added through Add and kept in one list that every call shares. An
 * IOException in either stage ends handling early with an info log. Other failures in the dump
 * stage are logged, and the upload still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quabelix.Logging;
using System.IO.Abstractions;
using Quabelix.MinidumpParser;
using Quabelix.MinidumpParser.Models;

namespace Quabelix.CrashReport
{
    public class Reporter : Quabelix.DirectoryMonitor.IDirectoryEventCallback
    {
        private readonly IFileStreamFactory fileStreamFactory;
        private readonly IFile fileHelper;
        private readonly IExceptionDumper exceptionDumper;
        private readonly IMinidumpParserFactory minidumpParserFactory;
        /// <summary>
        /// UploadAsync reads this list; when no uploader is registered, every file is logged as
        /// unsupported and kept.
        /// </summary>
        private readonly List<IFileUploader> uploaders = new List<IFileUploader>();
             
        public Reporter(ILogger logger, IFileStreamFactory fileStreamFactory, IFile fileHelper, IExceptionDumper exceptionDumper, IMinidumpParserFactory minidumpParserFactory)
        {
            Logger = logger;
            this.fileStreamFactory = fileStreamFactory;
            this.fileHelper = fileHelper;
            this.exceptionDumper = exceptionDumper;
            this.minidumpParserFactory = minidumpParserFactory;
        }

        private ILogger Logger { get; }

        public void Add(IFileUploader uploader)
        {
            uploaders.Add(uploader);
        }

        public async Task HandleAsync(string path)
        {
            var fileName = Path.GetFileName(path);
            Logger.Trace().Message("Reporting exception").Set("FileName", fileName).Write();

            // An IOException from waiting or from reading the dump returns without uploading, so
            // the file stays in place. Any other exception from the dump stage is only logged, and
            // control falls through to the upload.
            try
            {
                // Wait until the file is written before doing anything with it
                await WaitUntilFileReadyAsync(path).ConfigureAwait(false);
                GenerateExceptionFileForUnmanagedDump(path);
            }
            catch (IOException ex)
            {
                Logger.Info().Message("Failed to open file")
                    .Set("FileName", fileName)
                    .Set("Reason", ex.Message)
                    .Write();
                return;
            }
            catch (Exception ex)
            {
                Logger.Info().Message("Failed to generate exception file from dump.")
                    .Set("FileName", fileName)
                    .Set("Reason", ex.Message)
                    .Write();
            }
            try
            {
                bool uploadsSucceeded = await UploadAsync(path).ConfigureAwait(false);
                // UploadAsync returns true only when at least one uploader matched and all
                // matching uploads succeeded; in every other case the file is kept.
                if (uploadsSucceeded)
                    fileHelper.Delete(path);
            }
            catch (IOException ex)
            {
                // This also catches an IOException from fileHelper.Delete, which is logged with
                // the same message.
                Logger.Info().Message("Failed to open file")
                    .Set("FileName", fileName)
                    .Set("Reason", ex.Message)
                    .Write();
                return;
            }
            catch (Exception ex)
            {
                // Non-IO failures, such as a faulted upload task rethrown by Task.WhenAll, are
                // logged at error level, and the file is kept.
                Logger.Error().Message("Unexpected upload exception")
                    .Set("FileName", fileName)
                    .Exception(ex)
                    .Write();
            }
        }

        private void GenerateExceptionFileForUnmanagedDump(string path)
        {
            var fileName = Path.GetFileName(path);
            // The comparison ignores case, so both "app.dmp" and "app.DMP" qualify; every other
            // extension skips to the upload.
            if (Path.GetExtension(fileName).Equals(".dmp", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "dumps/app.dmp" gives "dumps/app.exception" in the same folder.
                string exceptionFileName = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(fileName) + ".exception");
                // An existing .exception file is left untouched, so handling the same dump again
                // does not overwrite it.
                if (fileHelper.Exists(exceptionFileName))
                {
                    return;
                }
                using (Stream fileStream = fileHelper.OpenRead(path))
                {
                    var reader = minidumpParserFactory.Create(fileStream);
                    var (code, stackTrace, stackReferences) = reader.ReadMinidump();
                    // Any module path ending in \clr.dll marks the dump as managed, and then
                    // nothing is written. All returns true on an empty sequence, so a dump with no
                    // stack references counts as unmanaged.
                    if (stackReferences.All(item => !item.ModulePath.EndsWith("\\clr.dll", StringComparison.OrdinalIgnoreCase)))
                    {
                        // The code, the frames and the references are turned into strings and
                        // wrapped in UnhandledUnmanagedException, which is written to the derived
                        // .exception path.
                        exceptionDumper.DumpException("Unmanaged Minidump file was found.", new UnhandledUnmanagedException($"Exception with code {code} was thrown.", stackTrace.Select(frame => frame.ToString()), stackReferences.Select(frame => frame.ToString())), exceptionFileName);
                    }
                }
            }   
        }

        private async Task<bool> UploadAsync(string path)
        {
            var uploadsSucceeded = false;
            var fileName = Path.GetFileName(path);
            var extension = Path.GetExtension(path);

            // Every matching upload starts before any is awaited, so the uploads run at the same
            // time.
            var uploadTasks = new List<Task<bool>>();

            foreach (var uploader in uploaders)
            {
                if (uploader.IsExtensionSupported(extension))
                    uploadTasks.Add(uploader.UploadAsync(path));
            }

            if (uploadTasks.Count > 0)
            {
                var results = await Task.WhenAll(uploadTasks).ConfigureAwait(false);
                // A single false result fails the whole file, even when other uploaders succeeded.
                if (results.All(succeeded => succeeded))
                {
                    uploadsSucceeded = true;
                    Logger.Info()
                        .Message("Successfully uploaded")
                        .Set("FileName", fileName)
                        .Write();
                }
                else
                {
                    Logger.Info()
                        .Message("Failed to upload")
                        .Set("FileName", fileName)
                        .Write();
                }
            }
            else
            {
                // No uploader accepts this extension; the method returns false so the file is not
                // deleted.
                Logger.Info()
                    .Message("Detected unsupported file")
                    .Set("FileName", fileName)
                    .Write();
            }

            return uploadsSucceeded;
        }

        private async Task WaitUntilFileReadyAsync(string path)
        {
            // Trace: retries starts at 10, and each IOException decrements it. After nine failures
            // retries is 1 and a delay follows; the tenth failure takes it to 0 and the exception
            // is rethrown. That gives at most nine 500 ms waits, about 4.5 s.
            var retries = 10;
            var fileWritable = false;
            while (!fileWritable)
            {
                try
                {
                    // The stream is disposed at once because it only probes the file; an
                    // IOException on open is taken to mean the file is still being written.
                    using (fileStreamFactory.Create(path, FileMode.Open))
                    {
                        fileWritable = true;
                    }
                }
                catch (IOException)
                {
                    retries--;
                    if (retries == 0)
                        throw;

                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
        }

    }
}
