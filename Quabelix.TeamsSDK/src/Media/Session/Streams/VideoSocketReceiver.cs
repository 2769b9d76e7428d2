using Microsoft.Skype.Bots.Media;
using Quabelix.Logging;
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Receiver of video streams, using video sockets.
    /// </summary>
    public sealed class VideoSocketReceiver : IH264VideoReceiveStream
    {
        private readonly IVideoSocket videoRecvSocket;
        private readonly ILogger logger;

        private bool recvStreamActivated;

        private readonly object videoSubscriptionLock = new object();
        private readonly object eventLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSocketReceiver"/> class.
        /// </summary>
        /// <param name="videoRecvSocket">The video receive socket.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">Argument <paramref name="videoRecvSocket"/> is <c>null</c>.</exception>
        public VideoSocketReceiver(
            IVideoSocket videoRecvSocket,
            ILogger logger)
        {
            this.videoRecvSocket = videoRecvSocket ?? throw new ArgumentNullException(nameof(videoRecvSocket));
            this.videoRecvSocket.VideoReceiveStatusChanged += OnVideoReceiveStatusChanged;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public event EventHandler<VideoBufferReceivedEventArgs>? VideoBufferReceived
        {
            add
            {
                lock (eventLock)
                {
                    var hasEventSubscribers = VideoBufferReceivedEventSubscribers != null;

                    VideoBufferReceivedEventSubscribers += value;

                    var hasEventSubscribersNew = VideoBufferReceivedEventSubscribers != null;

                    // We know that '+=' on event will create a new value for the event so no need for a lock.
                    if (!hasEventSubscribers && hasEventSubscribersNew)
                    {
                        // Attach event subscriber
                        videoRecvSocket.VideoMediaReceived += OnVideoMediaReceived;
                    }
                }
            }
            remove
            {
                lock (eventLock)
                {
                    var hasEventSubscribers = VideoBufferReceivedEventSubscribers != null;

                    VideoBufferReceivedEventSubscribers -= value;

                    var hasEventSubscribersNew = VideoBufferReceivedEventSubscribers != null;

                    // We know that '-=' on event will create a new value for the event so no need for a lock.
                    if (hasEventSubscribers && !hasEventSubscribersNew)
                    {
                        // Detach event subscriber
                        videoRecvSocket.VideoMediaReceived -= OnVideoMediaReceived;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? ReceiveStreamActive;

        private event EventHandler<VideoBufferReceivedEventArgs>? VideoBufferReceivedEventSubscribers;

        /// <summary>
        /// Releases all allocated resources.
        /// </summary>
        public void Dispose()
        {
            videoRecvSocket.VideoReceiveStatusChanged -= OnVideoReceiveStatusChanged;

            lock (eventLock)
            {
                videoRecvSocket.VideoMediaReceived -= OnVideoMediaReceived;
                VideoBufferReceivedEventSubscribers = null;
            }
        }

        /// <inheritdoc/>
        public bool SubscribeToVideoStream(
            VideoResolution videoResolution,
            uint msi)
        {
            lock (videoSubscriptionLock)
            {
                // We can't subscribe unless the receiver is activated, since this is a requirement of the Teams SDK.
                if (!recvStreamActivated)
                {
                    return false;
                }

                try
                {
                    videoRecvSocket.Subscribe(videoResolution, msi);
                    
                    return true;
                }
                catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
                {
                    logger.Warn(e);

                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public bool SubscribeToVideoStream(
            VideoResolution videoResolution)
        {
            lock (videoSubscriptionLock)
            {
                // We can't subscribe unless the receiver is activated, since this is a requirement of the Teams SDK.
                if (!recvStreamActivated)
                {
                    return false;
                }

                try
                {
                    videoRecvSocket.Subscribe(videoResolution);

                    return true;
                }
                catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
                {
                    logger.Warn(e);

                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public void UnsubscribeFromVideoStream()
        {
            lock (videoSubscriptionLock)
            {
                // We unsubscribe only if the receiver was activated, since this is a requirement of the Teams SDK.
                if (!recvStreamActivated)
                {
                    return;
                }

                try
                {
                    videoRecvSocket.Unsubscribe();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
                {
                    logger.Warn(e);
                }
            }
        }

        /// <inheritdoc/>
        public void RequestKeyFrame()
        {
            try
            {
                videoRecvSocket.RequestKeyFrame();
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                logger.Warn(e);
            }
        }

        /// <inheritdoc/>
        public void SetReceiveBitRateLimit(uint bitsPerSecond)
        {
            try
            {
                videoRecvSocket.SetReceiveBandwidthLimit(bitsPerSecond);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                logger.Warn(e);
            }
        }

        private void OnVideoReceiveStatusChanged(object sender, VideoReceiveStatusChangedEventArgs e)
        {
            if (e.MediaReceiveStatus == MediaReceiveStatus.Active)
            {
                var receiveStreamsActive = false;

                lock (videoSubscriptionLock)
                {
                    if (!recvStreamActivated)
                    {
                        recvStreamActivated = true;

                        receiveStreamsActive = true;
                    }
                }

                if (receiveStreamsActive)
                {
                    ReceiveStreamActive?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnVideoMediaReceived(object sender, VideoMediaReceivedEventArgs e)
        {
            var eventArgs = new VideoBufferReceivedEventArgs(e.Buffer);

            VideoBufferReceivedEventSubscribers?.Invoke(this, eventArgs);
        }
    }
}
