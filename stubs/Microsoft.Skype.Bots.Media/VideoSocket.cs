// Stand-in for the media SDK's video socket. A sending socket offers up to its number of
// concurrent streams of its send formats (the first and the last ones) as the formats it prefers.
// Video sent on a socket comes back, as if a participant echoed it, on each socket of the same
// media configuration (the video sockets, or the screen-sharing socket alone) that has subscribed:
// the buffers of the largest preferred format not taller than the subscribed resolution, from the
// subscribed media source. A key frame request on a receiving socket asks the sending socket for
// that format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.Bots.Media
{
    public interface IVideoSocket : IDisposable
    {
        event EventHandler<VideoMediaReceivedEventArgs> VideoMediaReceived;

        event EventHandler<VideoReceiveStatusChangedEventArgs> VideoReceiveStatusChanged;

        event EventHandler<VideoSendStatusChangedEventArgs> VideoSendStatusChanged;

        event EventHandler<VideoKeyFrameNeededEventArgs> VideoKeyFrameNeeded;

        int SocketId { get; }

        MediaType MediaType { get; }

        void Send(VideoMediaBuffer buffer);

        void Subscribe(VideoResolution preferredVideoResolution);

        void Subscribe(VideoResolution preferredVideoResolution, uint mediaSourceId);

        void Unsubscribe();

        void RequestKeyFrame();

        void SetReceiveBandwidthLimit(uint bitsPerSecond);

        void UpdateVideoSendCapability(VideoSendCapability capability);
    }

    public sealed class VideoSocket : MediaSocket, IVideoSocket
    {
        private static int nextSocketId;

        private EventHandler<VideoReceiveStatusChangedEventArgs> videoReceiveStatusChanged;
        private EventHandler<VideoSendStatusChangedEventArgs> videoSendStatusChanged;
        private IList<VideoFormat> sendFormats;
        private uint maxSendStreams;
        private (VideoResolution Resolution, uint MediaSourceId)? subscription;

        public VideoSocket(VideoSocketSettings settings)
            : base(settings?.StreamDirections ?? throw new ArgumentNullException(nameof(settings)), settings.CallId)
        {
            this.SocketId = Interlocked.Increment(ref nextSocketId);
            this.MediaType = settings.MediaType ?? MediaType.Video;
            this.sendFormats = settings.SupportedSendVideoFormats ?? new List<VideoFormat>();
            this.maxSendStreams = settings.MaxConcurrentSendStreams;
        }

        public event EventHandler<VideoMediaReceivedEventArgs> VideoMediaReceived;

        public event EventHandler<VideoKeyFrameNeededEventArgs> VideoKeyFrameNeeded;

        public event EventHandler<VideoReceiveStatusChangedEventArgs> VideoReceiveStatusChanged
        {
            add
            {
                lock (this.Sync)
                {
                    this.videoReceiveStatusChanged += value;
                    if (this.IsActive)
                        this.PostReceiveStatus(value);
                }
            }
            remove
            {
                lock (this.Sync)
                {
                    this.videoReceiveStatusChanged -= value;
                }
            }
        }

        public event EventHandler<VideoSendStatusChangedEventArgs> VideoSendStatusChanged
        {
            add
            {
                lock (this.Sync)
                {
                    this.videoSendStatusChanged += value;
                    if (this.IsActive)
                        this.PostSendStatus(value);
                }
            }
            remove
            {
                lock (this.Sync)
                {
                    this.videoSendStatusChanged -= value;
                }
            }
        }

        public int SocketId { get; }

        public MediaType MediaType { get; }

        /// <summary>
        /// The sockets of the same media configuration that video sent here comes back on.
        /// </summary>
        internal IReadOnlyList<VideoSocket> Peers { get; set; } = new VideoSocket[0];

        public void Send(VideoMediaBuffer buffer)
        {
            try
            {
                this.ThrowIfNotActive();
                if (!this.CanSend)
                    throw new InvalidOperationException("The socket does not send");
                foreach (var peer in this.Peers)
                    peer.Echo(this, buffer);
            }
            finally
            {
                buffer.Dispose();
            }
        }

        public void Subscribe(VideoResolution preferredVideoResolution) => this.Subscribe(preferredVideoResolution, 0);

        public void Subscribe(VideoResolution preferredVideoResolution, uint mediaSourceId)
        {
            lock (this.Sync)
            {
                this.ThrowIfNotActive();
                this.subscription = (preferredVideoResolution, mediaSourceId);
            }
        }

        public void Unsubscribe()
        {
            lock (this.Sync)
            {
                this.ThrowIfNotActive();
                this.subscription = null;
            }
        }

        public void RequestKeyFrame()
        {
            (VideoResolution Resolution, uint MediaSourceId)? subscribed;
            lock (this.Sync)
            {
                this.ThrowIfDisposed();
                subscribed = this.subscription;
            }

            if (subscribed == null)
                return;
            foreach (var sender in this.Peers.Where(peer => peer.CanSend))
            {
                var format = sender.EchoFormat(subscribed.Value.Resolution);
                if (format != null)
                    sender.Post(() => sender.VideoKeyFrameNeeded?.Invoke(sender, new VideoKeyFrameNeededEventArgs { VideoFormats = new[] { format } }));
            }
        }

        /// <summary>
        /// The limit is dropped after the disposed check, while the real socket applies it to the
        /// video it receives.
        /// </summary>
        public void SetReceiveBandwidthLimit(uint bitsPerSecond)
        {
            // Nothing is encoded, so there is no bitrate to limit.
            this.ThrowIfDisposed();
        }

        public void UpdateVideoSendCapability(VideoSendCapability capability)
        {
            lock (this.Sync)
            {
                this.ThrowIfDisposed();
                this.sendFormats = capability.SupportedSendVideoFormats ?? new List<VideoFormat>();
                this.maxSendStreams = capability.MaxConcurrentSendStreams;
                if (this.IsActive)
                    this.PostSendStatus(this.videoSendStatusChanged);
            }
        }

        internal override JObject Describe()
        {
            var description = base.Describe();
            description["socketId"] = this.SocketId;
            description["mediaType"] = this.MediaType.ToString();
            description["sendFormats"] = new JArray(this.sendFormats.Select(format => format.ToString()));
            return description;
        }

        private protected override void OnActive()
        {
            this.PostReceiveStatus(this.videoReceiveStatusChanged);
            this.PostSendStatus(this.videoSendStatusChanged);
        }

        /// <summary>
        /// The preferred formats come from this socket's own settings alone, whereas in the real
        /// SDK they follow what the call's receivers ask for. For example, five send formats with a
        /// maximum of 3 streams give the first, fourth and fifth (Skip(5 - 2)).
        /// </summary>
        private VideoFormat[] PreferredFormats()
        {
            lock (this.Sync)
            {
                var max = (int)this.maxSendStreams;
                return this.sendFormats.Count <= max
                    ? this.sendFormats.ToArray()
                    : this.sendFormats.Take(1).Concat(this.sendFormats.Skip(this.sendFormats.Count - (max - 1))).ToArray();
            }
        }

        /// <summary>
        /// The preferred format echoed to a subscription of the given resolution.
        /// </summary>
        private VideoFormat EchoFormat(VideoResolution resolution)
        {
            // The stream is chosen here rather than by the call: QVGA caps the height at 240 rows,
            // ties in height go to the highest frame rate, and when no format fits the shortest
            // one is used, so an HD720p subscription against 1920x1080 alone still gets 1920x1080.
            var maxHeight = resolution == VideoResolution.HD1080p ? 1080 : resolution == VideoResolution.HD720p ? 720 : 240;
            var formats = this.PreferredFormats().OrderBy(format => format.Height).ThenBy(format => format.FrameRate).ToList();
            return formats.LastOrDefault(format => format.Height <= maxHeight) ?? formats.FirstOrDefault();
        }

        private void Echo(VideoSocket sender, VideoMediaBuffer buffer)
        {
            (VideoResolution Resolution, uint MediaSourceId)? subscribed;
            lock (this.Sync)
            {
                subscribed = this.IsActive ? this.subscription : null;
            }

            if (subscribed == null || buffer.VideoFormat != sender.EchoFormat(subscribed.Value.Resolution))
                return;
            var echo = new ReceivedVideoBuffer(buffer, subscribed.Value.MediaSourceId);
            this.Post(() =>
            {
                if (this.IsDisposed)
                    echo.Dispose();
                else
                    this.VideoMediaReceived?.Invoke(this, new VideoMediaReceivedEventArgs { Buffer = echo, SocketId = this.SocketId });
            });
        }

        /// <summary>
        /// The status is always Active here: the real socket also reports Inactive when received
        /// video stops, which this stub never does.
        /// </summary>
        private void PostReceiveStatus(EventHandler<VideoReceiveStatusChangedEventArgs> handlers) =>
            this.Post(() => handlers?.Invoke(this, new VideoReceiveStatusChangedEventArgs
            {
                SocketId = this.SocketId,
                MediaReceiveStatus = MediaReceiveStatus.Active,
            }));

        private void PostSendStatus(EventHandler<VideoSendStatusChangedEventArgs> handlers)
        {
            var status = this.CanSend ? MediaSendStatus.Active : MediaSendStatus.Inactive;
            var formats = this.CanSend ? this.PreferredFormats() : new VideoFormat[0];
            this.Post(() => handlers?.Invoke(this, new VideoSendStatusChangedEventArgs
            {
                MediaSendStatus = status,
                PreferredEncodedVideoSourceFormats = formats,
            }));
        }
    }
}
