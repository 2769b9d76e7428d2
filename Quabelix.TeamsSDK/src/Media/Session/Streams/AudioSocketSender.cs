/*
 * Forwards audio buffers to an audio socket, but only while the socket's last reported send status
 * was Active. The constructor subscribes to AudioSendStatusChanged, whose handler sets the
 * CanSendAudio flag, and Dispose unsubscribes. SendAudioBuffer takes ownership of each buffer: any
 * buffer that is not sent, or whose send throws, is disposed here.
 */
using System;

using Microsoft.Skype.Bots.Media;

using Quabelix.Logging;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    ///  https://docs.microsoft.com/en-us/skype/application-sharing/media-sdk/api/microsoft.skype.bots.media.audiosocket
    /// </summary>
    public sealed class AudioSocketSender : IAudioSendStream, IDisposable
    {
        private readonly IAudioSocket audioSendSocket;
        public AudioSocketSender(IAudioSocket audioSendSocket, ILogger logger)
        {
            this.audioSendSocket = audioSendSocket ?? throw new ArgumentNullException(nameof(audioSendSocket));

            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this.audioSendSocket.AudioSendStatusChanged += OnAudioSendStatusChanged;
        }

        private ILogger Logger { get; }
        /// <summary>
        /// Starts false, so buffers are dropped until the socket raises a status change reporting
        /// Active.
        /// </summary>
        private bool CanSendAudio { get; set; }

        public void Dispose()
        {
            audioSendSocket.AudioSendStatusChanged -= OnAudioSendStatusChanged;
        }

        /// <summary>
        /// When sending is off, the buffer is disposed and the call returns normally.
        /// ObjectDisposedException, InvalidOperationException and SkypeMediaException from Send are
        /// logged and swallowed after disposing the buffer. Any other exception disposes the buffer
        /// and is rethrown. After a successful Send the buffer is not disposed here.
        /// </summary>
        public void SendAudioBuffer(AudioMediaBuffer audioMediaBuffer)
        {
            if (!CanSendAudio)
            {
                audioMediaBuffer.Dispose();
                return;
            }

            try
            {
                audioSendSocket.Send(audioMediaBuffer);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                Logger.Error()
                      .Exception(e)
                      .Message($"Caught {e.GetType()} when sending audio to socket")
                      .Add("SendAudioFormat", audioMediaBuffer.AudioFormat)
                      .Write();

                audioMediaBuffer.Dispose();
            }
            catch (Exception)
            {
                audioMediaBuffer.Dispose();
                throw;
            }
        }

        private void OnAudioSendStatusChanged(object sender, AudioSendStatusChangedEventArgs e)
        {
            // Any status other than Active turns sending off.
            CanSendAudio = e.MediaSendStatus == MediaSendStatus.Active;
        }
    }
}
