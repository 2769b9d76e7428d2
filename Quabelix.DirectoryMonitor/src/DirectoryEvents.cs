/*
 * Thread-safe queue of created-file paths. Producers call Created, and Get gives consumers
 * batches, blocking for the first path and then waiting at most the timeout in milliseconds for
 * each further one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Quabelix.Util;

namespace Quabelix.DirectoryMonitor {
    public class DirectoryEvents : ThreadSafeDisposable, IDirectoryEventHandler
    {
        private readonly int timeout;
        private readonly BlockingCollection<string> changes;

        public DirectoryEvents() : this(5000) { }
        public DirectoryEvents(int millisecondsTimeout)
        {
            timeout = millisecondsTimeout;
            changes = new BlockingCollection<string>();
        }

        public void Created(string path)
        {
            changes.Add(path);
        }

        public string[] Get(int number, CancellationToken cancelToken)
        {
            List<string> list=new List<string>();
            try
            {
                list.Add(changes.Take(cancelToken));
                // Example with number 5 and the default 5000: after the first path, up to four
                // more are taken; if the queue stays empty for 5 seconds, the batch returns early
                // with what it has.
                for (var i = 1; i < number; i++) {
                    string path;
                    if (!changes.TryTake(out path, timeout, cancelToken))
                    {
                        break;
                    }
                    list.Add(path);
                }
            }
            catch (OperationCanceledException) {
                // On cancellation, paths already taken in this call are dropped and an empty array
                // is returned.
                list.Clear();
            }

            return list.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                changes.Dispose();
            }
        }
    }
}
