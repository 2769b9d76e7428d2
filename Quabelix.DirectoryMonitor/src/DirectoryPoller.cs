/*
 * Periodically scans one directory, deletes all but the FilesToKeep most recently created files,
 * and reports the kept files whose extension is listed to an IDirectoryEventHandler. Start runs a
 * scan at once and then one on each timer tick; Stop halts the timer. Each scan reports every kept
 * matching file again, whether or not an earlier scan reported it. All file system access goes
 * through the injected IDirectory and IFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Timers;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.DirectoryMonitor
{
    public class DirectoryPoller : ThreadSafeDisposable
    {
        public const int FilesToKeep = 100;

        private readonly IDirectoryEventHandler eventHandler;
        private readonly IReadOnlyCollection<string> extensions;
        private readonly string path;
        private readonly IDirectory directoryFuncs;
        private readonly IFile fileHelper;
        private readonly ITimer timer;

        public DirectoryPoller(ILogger logger, string path, string[] extensions, IDirectoryEventHandler eventHandler, IDirectory directoryFuncs, IFile fileHelper, ITimer timer)
        {
            Logger = logger;
            this.path = path;
            this.eventHandler = eventHandler;
            // Extensions are matched against Path.GetExtension, which includes the leading dot, so
            // entries look like ".txt"; the default comparer makes matching case-sensitive.
            this.extensions = new HashSet<string>(extensions);
            this.directoryFuncs = directoryFuncs;
            this.fileHelper = fileHelper;
            this.timer = timer;
            this.timer.Elapsed += (object _, ElapsedEventArgs args) => ProcessDirectory();
        }
        private ILogger Logger { get; }

        public void Start()
        {
            Logger.Trace("Starting directory poller");
            timer.Start();
            ProcessDirectory();
        }
        
        public void Stop()
        {
            Logger.Trace("Stopping directory poller");
            timer.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
            }
        }

        private void ProcessDirectory() {
            
            string[] files = directoryFuncs.GetFiles(path);
            var fileCreationTimes = new Dictionary<string, DateTime>();
            foreach (var file in files)
            {
                fileCreationTimes[file] = directoryFuncs.GetCreationTimeUtc(file);
            }

            // Sorts newest first by comparing f2 to f1. Creation times are read once up front, so
            // the comparer does not touch the disk.
            Array.Sort(files, (f1, f2) => fileCreationTimes[f2].CompareTo(fileCreationTimes[f1]));
            Logger.Trace($"Detected {files.Length} files");

            var newestFiles = files.Take(FilesToKeep);
            // With 130 files, the 30 oldest are deleted whatever their extension, and only the
            // newest 100 are candidates for reporting.
            IEnumerable<string> oldestFiles = files.Skip(FilesToKeep);

            foreach (var oldfile in oldestFiles)
            {
                Logger.Debug($"Deleting old file {oldfile} created {fileCreationTimes[oldfile]}");
                fileHelper.Delete(oldfile);
            }
            if (newestFiles?.Any() ?? false) {
                Logger.Debug($"Detected {newestFiles.Count()} files to process");
            }
            
            foreach (string file in newestFiles)
            {
                // Extension filtering happens only here, after deletion, so unlisted files still
                // count toward the 100 kept.
                if (extensions.Contains(Path.GetExtension(file)))
                {
                    Logger.Info().Message("File detected")
                        .Set("Path", file)
                        .Write();
                    eventHandler.Created(file);
                }
            }
        }
    }
}
