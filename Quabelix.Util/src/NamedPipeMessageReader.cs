using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Quabelix.Util
{
    /// <summary>
    /// Receives whole messages on one pipe instance at a time and raises MessageReceived for each;
    /// Completion ends when the read loop stops.
    /// </summary>
    public class NamedPipeMessageReader : ThreadSafeDisposable, INamedPipeMessageReader
    {

        public const int DefaultBufferSize = 4096;

        /// <summary>
        /// Runs each connect-and-read pass; the internal constructor lets a different runner be
        /// supplied in place of Task.Run.
        /// </summary>
        private readonly Func<Func<Task>, CancellationToken, Task> taskRunDelegate;

        private readonly CancellationTokenSource cts;

        private readonly TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();

        private bool started;

        private bool stopped;


        public NamedPipeMessageReader(string pipeName, int bufferSize = DefaultBufferSize)
        {
            taskRunDelegate = Task.Run;

            // Exception fallbacks make any non-ASCII character throw instead of being silently
            // replaced.
            var pipeNameEncoding = Encoding.GetEncoding("us-ascii", new EncoderExceptionFallback(), new DecoderExceptionFallback());
            // Empty names are rejected along with null, both as ArgumentNullException.
            if (string.IsNullOrEmpty(pipeName)) {
                throw new ArgumentNullException(nameof(pipeName));
            }

            try {
                pipeNameEncoding.GetBytes(pipeName);
            }
            catch (EncoderFallbackException) {
                throw new ArgumentException("Pipe name must be ASCII", nameof(pipeName));
            }

            PipeName = pipeName;
            BufferSize = bufferSize;

            cts = new CancellationTokenSource();
        }


        /// <summary>
        /// Same validation as the public constructor; only the task runner differs.
        /// </summary>
        internal NamedPipeMessageReader(Func<Func<Task>, CancellationToken, Task> taskRunDelegate, string pipeName, int bufferSize = DefaultBufferSize)
        {
            var pipeNameEncoding = Encoding.GetEncoding("us-ascii", new EncoderExceptionFallback(), new DecoderExceptionFallback());
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            try
            {
                pipeNameEncoding.GetBytes(pipeName);
            }
            catch (EncoderFallbackException)
            {
                throw new ArgumentException("Pipe name must be ASCII", nameof(pipeName));
            }

            PipeName = pipeName;
            BufferSize = bufferSize;

            cts = new CancellationTokenSource();

            this.taskRunDelegate = taskRunDelegate;
        }


        public event EventHandler<NamedPipeMessageReceivedEventArgs> MessageReceived;


        public Task Completion => tcs.Task;

        public string PipeName { get; }

        public string PipeDevicePath => string.Format(CultureInfo.InvariantCulture, @"\\.\pipe\{0}", this.PipeName);

        private int BufferSize { get; }


        /// <summary>
        /// A reader can be started only once, even after Stop.
        /// </summary>
        public void Start()
        {
            if (started) {
                throw new InvalidOperationException();
            }

            started = true;
            // Faults and cancellation of the loop flow into tcs, so Completion reports how the
            // loop ended.
            RunAsync(cts.Token).ChainToTaskCompletionSource(tcs);
        }


        /// <summary>
        /// Stop is valid only once and only after Start; calling it again throws.
        /// </summary>
        public void Stop()
        {
            if (!started || stopped) {
                throw new InvalidOperationException();
            }

            stopped = true;
            cts.Cancel();
        }


        /// <summary>
        /// Stops a running reader before the token source is disposed, because the loop still
        /// observes its token.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                if (started && !stopped) {
                    Stop();
                }

                cts.Dispose();
            }
        }


        private NamedPipeServerStream CreatePipe()
        {
            var pipeSecurity = new PipeSecurity();
            // Deny entries are evaluated first, so remote network clients get no access even
            // though everyone is allowed read/write below.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.SelfSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

            // One server instance and inbound-only; message mode keeps each client write as a
            // separate message so IsMessageComplete can mark its end.
            return new NamedPipeServerStream(
                this.PipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Message,
                options: PipeOptions.Asynchronous,
                inBufferSize: this.BufferSize,
                outBufferSize: this.BufferSize,
                pipeSecurity: pipeSecurity);
        }


        /// <summary>
        /// Each pass creates a fresh pipe, serves one client until it disconnects or fails, then
        /// disposes it and listens again.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested) {
                NamedPipeServerStream pipeServerStream = null;

                try {
                    pipeServerStream = CreatePipe();

                    // An exception from the pass propagates out of the loop and ends Completion;
                    // only a clean return starts another pass.
                    await taskRunDelegate(async () => {
                        // Wait for client
                        try {
                            await pipeServerStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                        }
                        catch (IOException ex) {
                            // Treat IOException as cancellation
                            throw new OperationCanceledException(ex.Message, ex);
                        }

                        // Process messages for connected client
                        await this.ProcessPipeMessagesAsync(pipeServerStream, cancellationToken).ConfigureAwait(false);
                    }, cancellationToken).ConfigureAwait(false);
                }
                finally {
                    // Disposing here frees the single allowed instance so the next CreatePipe call
                    // can succeed.
                    pipeServerStream?.Dispose();
                }
            }
        }


        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = @"Not a real issue")]
        private async Task ProcessPipeMessagesAsync(NamedPipeServerStream pipeServerStream, CancellationToken cancellationToken)
        {
            // Cancelling disconnects the pipe so a pending ReadAsync is released instead of
            // waiting for data.
            using (cancellationToken.Register(pipeServerStream.Disconnect)) {
                var buffer = new byte[this.BufferSize];

                while (true) {
                    using (var memoryStream = new MemoryStream()) {
                        using (var binaryWriter = new BinaryWriter(memoryStream)) {
                            int bytesRead;
                            do {
                                cancellationToken.ThrowIfCancellationRequested();
                                try {
                                    // Reads after Disconnect raise InvalidOperationException,
                                    // which is turned into cancellation below.
                                    bytesRead = await pipeServerStream.ReadAsync(buffer, 0, this.BufferSize).ConfigureAwait(false);
                                }
                                catch (InvalidOperationException ex) {
                                    throw new OperationCanceledException(ex.Message, ex, cancellationToken);
                                }

                                // A zero-byte read means the client closed its end; whatever was
                                // gathered is still raised as a message.
                                if (bytesRead > 0) {
                                    binaryWriter.Write(buffer, 0, bytesRead);
                                }
                            } while (bytesRead > 0 && !pipeServerStream.IsMessageComplete);

                            binaryWriter.Flush();
                            // Handlers run on the read loop, so the next message is not read until
                            // they return.
                            MessageReceived?.Invoke(this, new NamedPipeMessageReceivedEventArgs(memoryStream.ToArray()));

                            // The client closed its end; return so the pipe is released and
                            // another client can connect.
                            if (bytesRead == 0) {
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

}
