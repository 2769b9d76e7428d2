/*
 * Reports newly created files in a watched directory to an IDirectoryEventHandler, filtered by
 * extension. The injected IFileSystemWatcher raises Created only while EnableRaisingEvents is
 * true, which Start and Stop toggle. Each event goes through OnCreated, which forwards the full
 * path when its extension is in the set.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.DirectoryMonitor
{
    public class DirectoryWatcher : ThreadSafeDisposable
    {
        private readonly IReadOnlyCollection<string> extensions;
        private readonly IDirectoryEventHandler eventHandler;
        private readonly IFileSystemWatcher watcher;

        public DirectoryWatcher(ILogger logger, string[] extensions, IDirectoryEventHandler eventHandler, IFileSystemWatcher watcher)
        {
            Logger = logger;
            // Entries must include the dot, as Path.GetExtension returns it, and are matched
            // case-sensitively.
            this.extensions = new HashSet<string>(extensions);
            this.eventHandler = eventHandler;
            this.watcher = watcher;
            this.watcher.Created += (object _, FileSystemEventArgs args) => { OnCreated(args); };
        }

        private ILogger Logger { get; }

        public void Start()
        {
            Logger.Trace("Starting directory watcher");
            watcher.EnableRaisingEvents = true;
        }
        
        public void Stop()
        {
            Logger.Trace("Stopping directory watcher");
            watcher.EnableRaisingEvents = false;
        }

        public void OnCreated(FileSystemEventArgs args)
        {
            // Files whose extension is not in the set are ignored without logging.
            if (extensions.Contains(Path.GetExtension(args.FullPath)))
            {
                Logger.Info().Message("File detected")
                .Set("Path", args.FullPath)
                .Write();
                eventHandler.Created(args.FullPath);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                watcher.Dispose();
            }
        }
    }
}
