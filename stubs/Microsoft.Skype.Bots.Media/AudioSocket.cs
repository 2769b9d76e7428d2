// Stand-in for the media SDK's audio socket: what is sent comes back as received audio, as if a
// participant echoed it, with the same active-speaker list.
using System;
using System.Linq;

namespace Microsoft.Skype.Bots.Media
{
    public interface IAudioSocket : IDisposable
    {
        event EventHandler<AudioMediaReceivedEventArgs> AudioMediaReceived;

        event EventHandler<AudioSendStatusChangedEventArgs> AudioSendStatusChanged;

        void Send(AudioMediaBuffer buffer);
    }

    public sealed class AudioSocket : MediaSocket, IAudioSocket
    {
        private EventHandler<AudioSendStatusChangedEventArgs> audioSendStatusChanged;

        /// <summary>
        /// Only StreamDirections and CallId are read from settings, and SupportedAudioFormat is
        /// ignored. The echoed audio keeps whatever format the sent buffer had, whereas the SDK's
        /// socket works in the format given by settings.
        /// </summary>
        public AudioSocket(AudioSocketSettings settings)
            : base(settings?.StreamDirections ?? throw new ArgumentNullException(nameof(settings)), settings.CallId)
        {
        }

        public event EventHandler<AudioMediaReceivedEventArgs> AudioMediaReceived;

        public event EventHandler<AudioSendStatusChangedEventArgs> AudioSendStatusChanged
        {
            add
            {
                lock (this.Sync)
                {
                    this.audioSendStatusChanged += value;
                    if (this.IsActive)
                        this.PostSendStatus(value);
                }
            }
            remove
            {
                lock (this.Sync)
                {
                    this.audioSendStatusChanged -= value;
                }
            }
        }

        public void Send(AudioMediaBuffer buffer)
        {
            try
            {
                this.ThrowIfNotActive();
                if (!this.CanSend)
                    throw new InvalidOperationException("The socket does not send");
                var echo = new ReceivedAudioBuffer(buffer, buffer.ActiveSpeakers?.ToArray() ?? new uint[0]);
                this.Post(() =>
                {
                    if (this.IsDisposed)
                        echo.Dispose();
                    else
                        this.AudioMediaReceived?.Invoke(this, new AudioMediaReceivedEventArgs { Buffer = echo });
                });
            }
            finally
            {
                buffer.Dispose();
            }
        }

        private protected override void OnActive() => this.PostSendStatus(this.audioSendStatusChanged);

        private void PostSendStatus(EventHandler<AudioSendStatusChangedEventArgs> handlers)
        {
            var status = this.CanSend ? MediaSendStatus.Active : MediaSendStatus.Inactive;
            this.Post(() => handlers?.Invoke(this, new AudioSendStatusChangedEventArgs { MediaSendStatus = status }));
        }
    }
}
