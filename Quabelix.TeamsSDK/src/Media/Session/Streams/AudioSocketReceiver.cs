/*
 * Wraps an audio socket as a receive stream and republishes each received buffer as an
 * AudioBufferReceivedEventArgs event, with this wrapper as sender. The public event uses custom
 * accessors so the wrapper listens to the socket's AudioMediaReceived only while it has at least
 * one subscriber. The first add hooks the socket, and the remove that empties the subscriber list
 * unhooks it. Both accessors hold the same lock, so the subscriber check and the hook or unhook
 * happen together.
 */
using System;

using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public class AudioSocketReceiver : IAudioReceiveStream
    {
        private readonly IAudioSocket audioRecvSocket;
        public AudioSocketReceiver(IAudioSocket audioRecvSocket)
        {
            this.audioRecvSocket = audioRecvSocket ?? throw new ArgumentNullException(nameof(audioRecvSocket));
        }

        /// <summary>
        /// The null checks before and after the change detect the moves from zero to one subscriber
        /// and from one to zero. Adding a null handler, or removing one that was never added,
        /// leaves the delegate unchanged, so neither transition fires and the socket hook stays as
        /// it was.
        /// </summary>
        public event EventHandler<AudioBufferReceivedEventArgs> AudioBufferReceived
        {
            add
            {
                lock (eventLock)
                {
                    bool subscribersBefore = AudioBufferReceivedEventSubscribers != null;
                    AudioBufferReceivedEventSubscribers += value;
                    bool subscribersAfter = AudioBufferReceivedEventSubscribers != null;
                    bool hasSubscribersNow = !subscribersBefore && subscribersAfter;
                    if (hasSubscribersNow)
                    {
                        audioRecvSocket.AudioMediaReceived += OnAudioMediaReceived;
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    bool subscribersBefore = AudioBufferReceivedEventSubscribers != null;
                    AudioBufferReceivedEventSubscribers -= value;
                    bool subscribersAfter = AudioBufferReceivedEventSubscribers != null;
                    bool noSubscribersAfter = subscribersBefore && !subscribersAfter;
                    if (noSubscribersAfter)
                    {
                        audioRecvSocket.AudioMediaReceived -= OnAudioMediaReceived;
                    }
                }
            }
        }

        private readonly object eventLock = new object();
        private event EventHandler<AudioBufferReceivedEventArgs> AudioBufferReceivedEventSubscribers;

        /// <summary>
        /// Reads the backing delegate outside the lock. The null-conditional call raises nothing if
        /// the last subscriber was removed just before this callback ran.
        /// </summary>
        private void OnAudioMediaReceived(object sender, AudioMediaReceivedEventArgs e)
        {
            var eventArgs = new AudioBufferReceivedEventArgs(e.Buffer);
            AudioBufferReceivedEventSubscribers?.Invoke(this, eventArgs);
        }
    }
}
