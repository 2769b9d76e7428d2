/*
 * Drains queued file paths from a DirectoryEvents queue in batches and passes each path to the one
 * registered callback. Run repeats Process until the token is cancelled. Each Process call takes
 * at most ParallelHandlers paths, starts one task per path and waits for all of them before taking
 * the next batch, so at most ParallelHandlers callbacks run at once. Register must be called
 * before Run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.DirectoryMonitor
{
    public class DirectoryEventProcessor : ThreadSafeDisposable
    {
        public DirectoryEventProcessor(ILogger logger)
        {
            Events = new DirectoryEvents();
            Logger = logger;
        }

        public DirectoryEvents Events { get; }
        private ILogger Logger { get; }

        private IDirectoryEventCallback handler;
        /// <summary>
        /// Batch size passed to Events.Get; with 5, a sixth queued path waits until the current
        /// five tasks finish.
        /// </summary>
        public int ParallelHandlers { get; set; } = 5;

        public void Register(IDirectoryEventCallback handle)
        {
            handler = handle;
        }

        public void Process(CancellationToken token)
        {
            Logger.Trace("Waiting for directory events");
            var files = new List<Task>();
            foreach (var path in Events.Get(ParallelHandlers, token))
            {
                Logger.Trace().Message("Creating new task to handle file")
                    .Set("Path", path)
                    .Write();
                files.Add(handler.HandleAsync(path));
            }

            // If any handler task faults, WaitAll throws an AggregateException, which propagates
            // out of Run.
            Task.WaitAll(files.ToArray());
        }

        public void Run(CancellationToken token)
        {
            Logger.Trace("Starting DirectoryEventProcessor");
            while (!token.IsCancellationRequested)
            {
                Process(token);
            }
            Logger.Trace("Stopping DirectoryEventProcessor");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                Events.Dispose();
            }
            
        }
    }
}
