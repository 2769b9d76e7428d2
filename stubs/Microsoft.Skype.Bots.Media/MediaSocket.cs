// Stand-in for the media SDK: what its sockets share. A socket becomes Active a moment
// (ConnectDelay) after the media configuration that names it is made, as if the call's media had
// connected then; status handlers attached later are told at once. Events are raised on a queue of
// the socket's own, in order, never on the caller's thread.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.Bots.Media
{
    public abstract class MediaSocket : IDisposable
    {
        internal static readonly TimeSpan ConnectDelay = TimeSpan.FromSeconds(1);

        private Task queue = Task.CompletedTask;

        private protected MediaSocket(StreamDirection direction, string callId)
        {
            this.CanSend = direction == StreamDirection.Sendrecv;
            this.Direction = direction;
            this.CallId = callId;
        }

        internal bool CanSend { get; }

        private protected object Sync { get; } = new object();

        private protected bool IsActive { get; private set; }

        private protected bool IsDisposed { get; private set; }

        private StreamDirection Direction { get; }

        private string CallId { get; }

        public void Dispose()
        {
            lock (this.Sync)
            {
                this.IsDisposed = true;
            }
        }

        internal virtual JObject Describe() => new JObject
        {
            ["callId"] = this.CallId,
            ["direction"] = this.Direction.ToString(),
        };

        internal void Connect() =>
            Task.Delay(ConnectDelay).ContinueWith(_ =>
            {
                lock (this.Sync)
                {
                    if (!this.IsDisposed)
                    {
                        this.IsActive = true;
                        this.OnActive();
                    }
                }
            }, TaskScheduler.Default);

        /// <summary>
        /// Called under Sync when the socket becomes Active: posts the status to the handlers
        /// attached now.
        /// </summary>
        private protected abstract void OnActive();

        private protected void Post(Action action)
        {
            lock (this.Sync)
            {
                this.queue = this.queue.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }

        private protected void ThrowIfDisposed()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(this.GetType().FullName);
        }

        private protected void ThrowIfNotActive()
        {
            this.ThrowIfDisposed();
            if (!this.IsActive)
                throw new InvalidOperationException("The socket's media is not connected");
        }
    }
}
