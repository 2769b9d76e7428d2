using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Threading.Tasks;
using Quabelix.Util;

namespace Quabelix.IO
{
    /// <summary>
    /// This class implements a server side named pipe reader for messages of arbitrary length which are sent from a client.
    /// </summary>
    /// <remarks>
    /// There can be only one instance of this class per <see cref="PipeName"/>.
    /// </remarks>
    public class NamedPipeMessageReader : ThreadSafeDisposable, INamedPipeMessageReader
    {
        public const int DefaultBufferSize = 4096;

        private readonly Func<Func<Task>, CancellationToken, Task> taskRunDelegate;
        private readonly TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
        private readonly CancellationTokenSource cts;

        private bool started = false;
        private bool stopped = false;

        /// <summary>
        /// Creates a new <see cref="NamedPipeMessageReader"/>.
        /// </summary>
        /// <param name="pipeName">Name of the pipe, can only contain ASCII-printable characters, without backslashes.</param>
        /// <param name="bufferSize">Size of the buffer in bytes, <see cref="DefaultBufferSize"/> is used by default.</param>
        public NamedPipeMessageReader(string pipeName, int bufferSize = DefaultBufferSize)
            : this(Task.Run, pipeName, bufferSize)
        {
        }

        /// <summary>
        /// Creates a new <see cref="NamedPipeMessageReader"/>.
        /// </summary>
        /// <param name="taskRunDelegate">Delegate to use to run tasks on the thread pool.</param>
        /// <param name="pipeName">Name of the pipe, can only contain ASCII-printable characters, without backslashes.</param>
        /// <param name="bufferSize">Size of the buffer in bytes, <see cref="DefaultBufferSize"/> is used by default.</param>
        internal NamedPipeMessageReader(
            Func<Func<Task>, CancellationToken, Task> taskRunDelegate,
            string pipeName,
            int bufferSize = DefaultBufferSize
        )
        {
            this.taskRunDelegate = taskRunDelegate;

            // Pipe name rules: https://docs.microsoft.com/en-us/windows/win32/ipc/pipe-names
            // "The pipe name can include any character other than a backslash, including numbers and special characters. The entire pipe name string can be up to 256 characters."
            // Ensure only us-ascii is passed
            var asciiEncoding = Encoding.GetEncoding(
                "us-ascii",
                encoderFallback: new EncoderExceptionFallback(),
                decoderFallback: new DecoderExceptionFallback()
            );

            if (String.IsNullOrEmpty(pipeName))
            {
                throw new ArgumentNullException(nameof(pipeName));
            }

            try
            {
                asciiEncoding.GetBytes(pipeName);
            }
            catch (EncoderFallbackException)
            {
                throw new ArgumentException("Pipe name must be ASCII", nameof(pipeName));
            }

            PipeName = pipeName;
            BufferSize = bufferSize;
            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Message received event.
        /// </summary>
        public event EventHandler<NamedPipeMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// <see cref="Task"/> that represents the lifetime of this <see cref="NamedPipeMessageReader"/>.
        /// </summary>
        public Task Completion => tcs.Task;

        /// <summary>
        /// Gets the name of the pipe.
        /// </summary>
        public string PipeName { get; }

        /// <summary>
        /// Gets device path for the specified pipe name.
        /// </summary>
        public string PipeDevicePath => String.Format(CultureInfo.InvariantCulture, @"\\.\pipe\{0}", PipeName);

        private int BufferSize { get; }

        /// <summary>
        /// Starts the reading of messages from the named pipe.
        /// </summary>
        public void Start()
        {
            if (started)
            {
                // NOTE: Cannnot start twice
                throw new InvalidOperationException();
            }

            started = true;

            RunAsync(cts.Token).ChainToTaskCompletionSource(tcs);
        }

        /// <summary>
        /// Stops the reading of messages from the named pipe.
        /// </summary>
        public void Stop()
        {
            if (!started || stopped)
            {
                throw new InvalidOperationException();
            }

            stopped = true;
            cts.Cancel();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (started && !stopped)
                {
                    Stop();
                }

                cts.Dispose();
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // The access rules are set to allow all apps to send message
            // https://docs.microsoft.com/en-us/windows/win32/ipc/assigning-security-descriptors-for-pipe-objects
            // https://docs.microsoft.com/en-us/windows/win32/secauthz/well-known-sids
            // https://docs.microsoft.com/en-us/windows/win32/ipc/named-pipe-security-and-access-rights
            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                identity: new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                rights: PipeAccessRights.ReadWrite,
                type: AccessControlType.Allow
            ));

            pipeSecurity.AddAccessRule(new PipeAccessRule(
                identity: new SecurityIdentifier(WellKnownSidType.SelfSid, null),
                rights: PipeAccessRights.FullControl,
                type: AccessControlType.Allow
            ));

            return new NamedPipeServerStream(
                pipeName: PipeName,
                direction: PipeDirection.In,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Message,
                options: PipeOptions.Asynchronous,
                inBufferSize: BufferSize,
                outBufferSize: BufferSize,
                pipeSecurity: pipeSecurity
            );
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    using (var pipeServerStream = CreatePipe())
                    {
                        var task = taskRunDelegate(async () =>
                        {
                            try
                            {
                                await pipeServerStream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                            }
                            catch (IOException e)
                            {
                                throw new OperationCanceledException(e.Message, e);
                            }

                            await ProcessPipeMessagesAsync(pipeServerStream, cancellationToken).ConfigureAwait(false);
                        }, cancellationToken);

                        await task.ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                throw;
            }
        }

        private async Task ProcessPipeMessagesAsync(NamedPipeServerStream pipeServerStream, CancellationToken cancellationToken)
        {
            // If cancellation is requested while this method is running we want to cancel it so we can create a new
            // NamedPipeServerStream. If we don't we cannot create a new named pipe server until the client disconnects
            // which might take a while (e.g. in CIL this can take several minutes to time out).
            using (var registration = cancellationToken.Register(pipeServerStream.Disconnect))
            {
                var buf = new byte[BufferSize];

                // Each loop is meant to be a single message
                while (true)
                {
                    using (var stream = new MemoryStream())
                    using (var bw = new BinaryWriter(stream))
                    {
                        try
                        {
                            int bytesRead;
                            do
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                bytesRead = await pipeServerStream.ReadAsync(
                                    buf,
                                    0,
                                    BufferSize
                                ).ConfigureAwait(false);

                                // Client closed its end, return so a new pipe can be created
                                if (bytesRead == 0 && !pipeServerStream.IsConnected)
                                {
                                    return;
                                }

                                // Flush to stream
                                if (bytesRead > 0)
                                {
                                    bw.Write(buf, 0, bytesRead);
                                }
                            }
                            while (bytesRead > 0 && !pipeServerStream.IsMessageComplete);
                        }
                        catch (InvalidOperationException e)
                        {
                            throw new OperationCanceledException(e.Message, e, cancellationToken);
                        }

                        // Flush stream
                        bw.Flush();

                        MessageReceived?.Invoke(this, new NamedPipeMessageReceivedEventArgs(stream.ToArray()));
                    }
                }
            }
        }
    }
}
