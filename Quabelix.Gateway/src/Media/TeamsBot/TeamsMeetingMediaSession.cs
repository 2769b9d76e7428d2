using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Graph.Calls;
using Microsoft.Graph.Calls.Media;
using Microsoft.Skype.Bots.Media;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Logging;
using Quabelix.PmxSharp;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Media;
using Quabelix.Util;
using VideoInfo = Quabelix.PmxSharp.VideoInfo;

namespace Quabelix.Gateway.Media.TeamsBot
{
    /// <summary>
    /// Relays media between the app media endpoint and the bot's local media session. Call
    /// Disconnect before Dispose, and call Disconnect only once.
    /// </summary>
    public class TeamsMeetingMediaSession : ThreadSafeDisposable, ITeamsMeetingMediaSessionInternal
    {
        public TeamsMeetingMediaSession(Guid mediaSessionId, int numRecvSockets,
            int maxNumVideoSendStreams, bool allow1080p, IMediaPlatform mediaPlatform, 
            ILogger logger)
        {
            this.maxNumVideoSendStreams = maxNumVideoSendStreams;
            this.Logger = logger;

            // Audio is always 16 kHz 16-bit PCM in both directions. OnAudioMediaReceived passes
            // 16000 to the endpoint to match.
            var audioSocketSettings = new AudioSocketSettings
            {
                StreamDirections = StreamDirection.Sendrecv,
                SupportedAudioFormat = AudioFormat.Pcm16K
            };

            this.supportedSendVideoFormats = new List<VideoFormat>(BaseSendVideoFormats);
            if (allow1080p)
            {
                this.supportedSendVideoFormats.AddRange(Additional1080pSendVideoFormats);
            }
            // A separate list, so later reassignment of the suggested formats never alters the
            // supported list that is handed to the socket settings.
            this.videoFormatsSuggestedByUs = new List<VideoFormat>(this.supportedSendVideoFormats); // Simulate deep copy

            var videoReceiveSocketCount = numRecvSockets;
            // The send socket must stay first in this list. The constructor takes
            // VideoSockets.First() as the sender and treats the rest as receivers, in index order.
            var videoSocketSettings = new List<VideoSocketSettings>()
            {
                new VideoSocketSettings
                {
                    StreamDirections = StreamDirection.Sendrecv,
                    ReceiveColorFormat = VideoColorFormat.NV12,
                    SupportedSendVideoFormats = this.supportedSendVideoFormats,
                    MaxConcurrentSendStreams = (uint)maxNumVideoSendStreams
                }
            };
            // Each receive-only socket becomes one input stream index. Receive socket i carries
            // the stream that the endpoint addresses as StreamIdx i.
            for (var i = 0; i < videoReceiveSocketCount; i++)
            {
                videoSocketSettings.Add(new VideoSocketSettings
                {
                    StreamDirections = StreamDirection.Recvonly,
                    ReceiveColorFormat = VideoColorFormat.NV12
                });
            }

            var vbssSocketSettings = new VideoSocketSettings
            {
                StreamDirections = StreamDirection.Recvonly,
                ReceiveColorFormat = VideoColorFormat.NV12,
                MediaType = Microsoft.Skype.Bots.Media.MediaType.ApplicationSharing,  // <---- mark as VBSS socket
                SupportedSendVideoFormats = SupportedSendVbssFormats,
            };

            this.mediaSession = mediaPlatform.CreateMediaSession(mediaSessionId,
                audioSocketSettings, videoSocketSettings, vbssSocketSettings);
            // Taken right after creation so the session descriptor is available before any handler
            // runs.
            MediaSession = this.mediaSession.GetMediaSessionDescriptor();
            
            this.VideoSendSocket = this.mediaSession.VideoSockets.First();
            this.VideoRecvSockets = this.mediaSession.VideoSockets.Skip(1).ToList();
            // One slot per receive socket, holding null while that socket has no requested
            // subscription.
            this.videoRecvSocketSubscriptions = new VideoReceiveSocketSubscriptionData[VideoRecvSockets.Count];

            // Maps the socket id in VideoMediaReceivedEventArgs back to the stream index that the
            // endpoint expects.
            foreach (var (recvSocket, idx) in this.VideoRecvSockets.Select((recvSocket, idx) => (recvSocket, idx)))
            {
                this.recvVideoSocketIdToInputStreamIndexMap.Add(recvSocket.SocketId, (uint)idx);
            }

            // Only send-side events are wired here. Receive events are wired in
            // AppMediaEndpointReadyToReceive, because their handlers forward to appMediaEndpoint.
            this.AudioSocket.AudioSendStatusChanged += this.OnAudioSendStatusChanged;
            this.VideoSendSocket.VideoSendStatusChanged += this.OnVideoSendStatusChanged;
            this.VideoSendSocket.VideoKeyFrameNeeded += this.OnVideoKeyFrameNeeded;
            this.VbssSocket.VideoSendStatusChanged += this.OnVbssSendStatusChanged;
            this.VbssSocket.VideoKeyFrameNeeded += this.OnVbssKeyFrameNeeded;
        }

        public IMediaSession MediaSession { get; }

        private bool IsDying => Volatile.Read(ref this.dying) != 0;

        private ILogger Logger { get; } = NullLogger.Instance;

        private IAudioSocket AudioSocket => this.mediaSession.AudioSocket;

        private IVideoSocket VideoSendSocket { get; }

        private IReadOnlyList<IVideoSocket> VideoRecvSockets { get; }

        private IVideoSocket VbssSocket => this.mediaSession.VbssSocket;

        public void Disconnect()
        {
            this.Logger.Debug("Disconnecting");
            // Makes teardown run at most once, even under concurrent calls. A second call returns
            // without unhooking anything.
            if (!this.TrySetDying()) 
            {
                Debug.Assert(false, "Disconnect called twice");
                return; // Disconnect has already been called
            }

            // Null when SetAppMediaEndpoint was never called. In that case there are no endpoint
            // handlers to remove.
            if (this.appMediaEndpoint != null)
            {
                this.appMediaEndpoint.AudioMediaReceived -= this.OnAppMediaAudioReceived;
                this.appMediaEndpoint.VideoMediaReceived -= this.OnAppMediaVideoReceived;
                this.appMediaEndpoint.PresentationMediaReceived -= this.OnAppMediaPresentationReceived;
                this.appMediaEndpoint.VideoKeyUnitRequest -= this.OnAppMediaVideoKeyUnitRequest;
                this.appMediaEndpoint.PresentationKeyUnitRequest -= this.OnAppMediaPresentationKeyUnitRequest;
                this.appMediaEndpoint.VsrReceived -= this.OnVsrReceived;
                this.appMediaEndpoint.VsrBitrateLimitReceived -= this.OnVsrBitrateLimitReceived;
            }

            this.AudioSocket.AudioSendStatusChanged -= this.OnAudioSendStatusChanged;
            this.AudioSocket.AudioMediaReceived -= this.OnAudioMediaReceived;

            this.VideoSendSocket.VideoSendStatusChanged -= this.OnVideoSendStatusChanged;
            this.VideoSendSocket.VideoKeyFrameNeeded -= this.OnVideoKeyFrameNeeded;
            foreach (var videoSocket in this.VideoRecvSockets)
            {
                videoSocket.VideoMediaReceived -= this.OnVideoMediaReceived;
            }

            this.VbssSocket.VideoSendStatusChanged -= this.OnVbssSendStatusChanged;
            this.VbssSocket.VideoKeyFrameNeeded -= this.OnVbssKeyFrameNeeded;
            this.VbssSocket.VideoMediaReceived -= this.OnVbssMediaReceived;
        }

        /// <summary>
        /// Call this before AppMediaEndpointReadyToReceive and before media starts. The send-status
        /// and key-frame handlers dereference appMediaEndpoint without a null check.
        /// </summary>
        public void SetAppMediaEndpoint(IAppMediaEndpoint appMediaEndpoint)
        {
            Debug.Assert(this.appMediaEndpoint == null, "Can only be set once");

            this.appMediaEndpoint = appMediaEndpoint;

            this.appMediaEndpoint.AudioMediaReceived += this.OnAppMediaAudioReceived;
            this.appMediaEndpoint.VideoMediaReceived += this.OnAppMediaVideoReceived;
            this.appMediaEndpoint.PresentationMediaReceived += this.OnAppMediaPresentationReceived;
            this.appMediaEndpoint.VideoKeyUnitRequest += this.OnAppMediaVideoKeyUnitRequest;
            this.appMediaEndpoint.PresentationKeyUnitRequest += this.OnAppMediaPresentationKeyUnitRequest;
            this.appMediaEndpoint.VsrReceived += this.OnVsrReceived;
            this.appMediaEndpoint.VsrBitrateLimitReceived += this.OnVsrBitrateLimitReceived;
        }

        /// <summary>
        /// Starts forwarding received audio, video and screen sharing to the endpoint. Call it only
        /// after SetAppMediaEndpoint.
        /// </summary>
        public void AppMediaEndpointReadyToReceive()
        {
            this.AudioSocket.AudioMediaReceived += this.OnAudioMediaReceived;
            foreach (var videoSocket in this.VideoRecvSockets)
            {
                videoSocket.VideoMediaReceived += this.OnVideoMediaReceived;
            }

            this.VbssSocket.VideoMediaReceived += this.OnVbssMediaReceived;
        }

        /// <summary>
        /// Swaps in a new tag map and rebuilds both reverse lookups under the subscription lock, so
        /// VSR handling never sees a half-updated state. ToImmutableDictionary throws if two tags
        /// share an audio or video msi.
        /// </summary>
        public void UpdateTagToMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap)
        {
            lock (this.videoSubscriptionLock)
            {
                this.tagToMsiMap = tagToMsiMap;
                this.audioMsiToTagMap = tagToMsiMap
                    .Where(x => x.Value.AudioMsi.HasValue)
                    .Select(x => (x.Value.AudioMsi.Value, x.Key))
                    .ToImmutableDictionary(x => x.Item1, x => x.Item2);
                this.videoMsiToTagMap = tagToMsiMap
                    .Where(x => x.Value.VideoMsi.HasValue)
                    .Select(x => (x.Value.VideoMsi.Value, x.Key))
                    .ToImmutableDictionary(x => x.Item1, x => x.Item2);

                // Re-subscribe existing video subscriptions if the msi changed, or if the subscription failed
                for (var i = 0; i < this.videoRecvSocketSubscriptions.Length; i++)
                {
                    // Null means the endpoint asked for no video on this socket, so there is
                    // nothing to restore.
                    var subscriptionData = this.videoRecvSocketSubscriptions[i];
                    if (subscriptionData == null)
                        continue;

                    // Re-subscribes when the tag's msi changed, or when the earlier attempt stored
                    // null and an msi is now known. If the tag is still unknown, both values are
                    // null and nothing happens.
                    if (GetVideoMsiFromTag(subscriptionData.Tag) != subscriptionData.Msi)
                    {
                        this.SubscribeToVideoStream(i, subscriptionData.VideoResolution, subscriptionData.Tag);
                    }
                }
            }
        }

        public void SubscribeToVbssStream(uint vbssMsi)
        {
            // Screen sharing is always requested at 1080p, whatever the receiver asked for.
            this.VbssSocket.Subscribe(VideoResolution.HD1080p, vbssMsi);
        }

        public void UnsubscribeFromVbssStream()
        {
            this.VbssSocket.Unsubscribe();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Debug.Assert(this.IsDying, "Disconnect before disposing");
                Logger.Debug()
                    .Message("Disposing")
                    .Add("dying", this.dying)
                    .Write();
                this.mediaSession.Dispose();
            }
        }

        /// <summary>
        /// Call with videoSubscriptionLock held. The request is recorded before subscribing, so
        /// UpdateTagToMsiMap can retry it once an msi appears.
        /// </summary>
        private void SubscribeToVideoStream(int streamIdx, VideoResolution videoResolution, uint tag)
        {
            var msi = GetVideoMsiFromTag(tag);
            this.videoRecvSocketSubscriptions[streamIdx] = new VideoReceiveSocketSubscriptionData(videoResolution, tag, msi);
            if (msi is uint msiValue)
            {
                var socket = this.VideoRecvSockets[streamIdx];
                // toggle from medium to high resolution or vice versa
                try
                {
                    socket.Subscribe(videoResolution, msiValue);
                }
                catch (InvalidOperationException) 
                {
                    // When the video stream is for example in VBSS mode,
                    // the users own video is turned off 
                    // We consider this not an error, but we will retry later.
                    this.videoRecvSocketSubscriptions[streamIdx] =
                        new VideoReceiveSocketSubscriptionData(videoResolution, tag, null);
                }
            }
            else
            {
                this.Logger.Debug(logOp => logOp
                    .Message("Video socket subscription for tag with not-yet-known MSI")
                    .Add("StreamIdx", streamIdx)
                    .Add("Tag", tag));
            }
        }

        private void UnsubscribeFromVideoStream(int streamIdx)
        {
            // Clears the slot first, so a later map update does not re-subscribe this socket.
            this.videoRecvSocketSubscriptions[streamIdx] = null;
            var socket = this.VideoRecvSockets[streamIdx];
            try
            {
                socket.Unsubscribe();
            }
            catch (InvalidOperationException)
            {
                // The socket may already be subscribed on, or not, leading to invalid state errors
            }
        }

        /// <summary>
        /// Splits availableBitrate across the formats in proportion to their pixel rate, then caps
        /// each share at the format's own BitRate. Example: formats 320x180@15, 640x360@30 and
        /// 1280x720@30 give 864000, 6912000 and 27648000 pixels/s, 35424000 in total. At 10000000
        /// bit/s that is about 0.282 bit per pixel, so 720p gets about 7.8 Mbit/s before the cap.
        /// An empty list gives an empty result.
        /// </summary>
        private static ImmutableList<VsrEntry> MakeVsrEntries(IList<VideoFormat> videoFormats, uint availableBitrate)
        {
            var totalPixelsPerSecond = videoFormats.Sum(vf => vf.Width * vf.Height * vf.FrameRate);
            var bitsPerPixelPerSecond = (float)availableBitrate / totalPixelsPerSecond;
            return videoFormats.Select(vf =>
            {
                var pixelsPerSecond = vf.Width * vf.Height * vf.FrameRate;
                var maxBitrate = (uint)(pixelsPerSecond * bitsPerPixelPerSecond);
                return new VsrEntry(vf.Width, vf.Height, Math.Min(maxBitrate, vf.BitRate), vf.FrameRate);
            }).ToImmutableList();
        }

        private bool TrySetDying()
        {
            // Returns true only for the first caller. Every later call sees dying as 1.
            return Interlocked.CompareExchange(ref this.dying, 1, 0) == 0;
        }

        private uint? GetTagFromAudioMsi(uint msi)
        {
            return this.audioMsiToTagMap.TryGetValue(msi, out var ssrc) ? ssrc : (uint?)null;
        }

        private uint? GetTagFromVideoMsi(uint msi)
        {
            return this.videoMsiToTagMap.TryGetValue(msi, out var ssrc) ? ssrc : (uint?)null;
        }

        private uint? GetAudioMsiFromTag(uint tag)
        {
            return this.tagToMsiMap.TryGetValue(tag, out var ssrc) ? ssrc.AudioMsi : (uint?)null;
        }

        private uint? GetVideoMsiFromTag(uint tag)
        {
            return this.tagToMsiMap.TryGetValue(tag, out var ssrc) ? ssrc.VideoMsi : (uint?)null;
        }

        private void OnAppMediaAudioReceived(object sender, AppAudioMediaReceivedEventArgs e)
        {
            // Drops audio while the send status is not Active, instead of sending it to the
            // socket.
            if (!this.canSendAudio)
                return;

            // Copies the managed frame into unmanaged memory owned by the send buffer. This method
            // disposes the buffer only when Send throws.
            var unmanagedBuffer = Marshal.AllocHGlobal(e.Data.Length);
            Marshal.Copy(e.Data, 0, unmanagedBuffer, e.Data.Length);
            var buffer = new AudioSendBuffer(unmanagedBuffer, e.Data.Length, AudioFormat.Pcm16K, DateTime.Now.Ticks);

            try
            {
                this.AudioSocket.Send(buffer);
            }
            catch (SkypeMediaException ex)
            {
                this.Logger.Error()
                    .Exception(ex)
                    .Message("Caught SkypeMediaException when sending audio to socket")
                    .Write();
                buffer.Dispose();
            }
        }

        private void OnAppMediaVideoReceived(object sender, AppVideoMediaReceivedEventArgs e)
        {
            if (!this.canSendVideo)
                return;

            // The frame size and frame rate must match a ToH264VideoFormat entry exactly, or the
            // frame is dropped.
            var sendVideoFormat = FindH264VideoFormat(e.Width, e.Height, e.FrameRate);

            if (sendVideoFormat == null)
            {
                this.Logger.Warn()
                    .Message("Could not find matching VideoFormat. Dropping data.")
                    .Add("Width", e.Width)
                    .Add("Height", e.Height)
                    .Add("Framerate", (float)e.FrameRate.FpsN / (float)e.FrameRate.FpsD)
                    .Write();
                return;
            }

            // Validation to make sure we are STILL compliant in adding new video formats 
            // Example: What if we send an H264 format but Teams only asks for VP8/H263?
            // To avoid unexpected late crashes in the SDK we validate that we only send formats which we
            // have explicitly requested
            var isInPreferred = this.videoFormatsPreferredByTeams.Contains(sendVideoFormat, VideoFormatComparer);
            var isInSuggested = this.videoFormatsSuggestedByUs.Contains(sendVideoFormat, VideoFormatComparer);
            if (!isInPreferred || !isInSuggested)
            {
                this.Logger.Debug(logOp => logOp
                    .Message("Buffer dropped, not a subset of preferred/suggested video formats")
                    .Add("SendVideoFormat", sendVideoFormat)
                    .Add("VideoFormatsPreferredByTeams", string.Join(";", this.videoFormatsPreferredByTeams))
                    .Add("VideoFormatsSuggestedByUs", string.Join(";", this.videoFormatsSuggestedByUs)));
                return;
            }

            // Logs every 100th buffer only, to keep trace volume low.
            if (++this.videoBuffersSent % 100 == 0)
            {
                this.Logger.Trace(logOp => logOp
                    .Message("Video buffers sent")
                    .Add("Count", this.videoBuffersSent));
            }

            var unmanagedBuffer = Marshal.AllocHGlobal(e.Data.Length);
            Marshal.Copy(e.Data, 0, unmanagedBuffer, e.Data.Length);
            var buffer = new VideoSendBuffer(unmanagedBuffer, e.Data.Length, sendVideoFormat, DateTime.Now.Ticks);

            try
            {
                this.VideoSendSocket.Send(buffer);
            }
            catch (SkypeMediaException ex)
            {
                this.Logger.Error()
                    .Exception(ex)
                    .Message("Caught SkypeMediaException when sending video to socket")
                    .Add("sendVideoFormat", sendVideoFormat)
                    .Write();
                buffer.Dispose();
            }
        }

        private void OnAppMediaPresentationReceived(object sender, AppVideoMediaReceivedEventArgs e)
        {
            if (!this.canSendVbss)
                return;

            var sendVideoFormat = FindH264VideoFormat(e.Width, e.Height, e.FrameRate);

            if (sendVideoFormat == null)
            {
                this.Logger.Warn()
                    .Message("Could not find matching VideoFormat. Dropping vbss data")
                    .Add("Width", e.Width)
                    .Add("Height", e.Height)
                    .Add("Framerate", (float)e.FrameRate.FpsN / (float)e.FrameRate.FpsD)
                    .Write();
                return;
            } 
            
            // Validation to make sure we only send formats which we have explicitly requested
            if (!this.vbssFormatsPreferredByTeams.Contains(sendVideoFormat, VideoFormatComparer))
            {
                this.Logger.Debug(logOp => logOp
                    .Message("Buffer dropped, not a subset of preferred video formats")
                    .Add("SendVideoFormat", sendVideoFormat)
                    .Add("VbssFormatsPreferredByTeams", string.Join(";", this.vbssFormatsPreferredByTeams)));
                return;
            }

            var unmanagedBuffer = Marshal.AllocHGlobal(e.Data.Length);
            Marshal.Copy(e.Data, 0, unmanagedBuffer, e.Data.Length);
            var buffer = new VideoSendBuffer(unmanagedBuffer, e.Data.Length, sendVideoFormat, DateTime.Now.Ticks);

            if (++this.vbssBuffersSent % 100 == 0)
            {
                this.Logger.Trace(logOp => logOp
                    .Message("Video buffers sent")
                    .Add("Count", this.vbssBuffersSent));
            }

            try
            {
                this.VbssSocket.Send(buffer);
            }
            catch (SkypeMediaException ex)
            {
                this.Logger.Error()
                    .Exception(ex)
                    .Message("Caught SkypeMediaException when sending vbss to socket")
                    .Add("sendVideoFormat", sendVideoFormat)
                    .Write();
                buffer.Dispose();
            }
        }

        private void OnAppMediaVideoKeyUnitRequest(object sender, AppVideoKeyUnitRequestEventArgs e)
        {
            // The debug check covers only debug builds. An out-of-range index still throws from
            // the list indexer.
            Debug.Assert(e.StreamIdx >= 0 && e.StreamIdx < this.VideoRecvSockets.Count,
                "StreamIdx out of range", "StreamIdx={0} MaxStreamIdx={1}", e.StreamIdx, this.VideoRecvSockets.Count - 1);

            this.Logger.Debug(logOp => logOp
                    .Message("VideoKeyUnitRequest recived")
                    .Add("StreamIdx", e.StreamIdx));

            this.VideoRecvSockets[e.StreamIdx].RequestKeyFrame();
        }

        private void OnAppMediaPresentationKeyUnitRequest(object sender, EventArgs e)
        {
            this.Logger.Debug(logOp => logOp
                    .Message("PresentationKeyUnitRequest recived"));

            this.VbssSocket.RequestKeyFrame();
        }

        private void OnAudioSendStatusChanged(object sender, AudioSendStatusChangedEventArgs e)
        {
            this.Logger.Debug(logOp => logOp
                .Message("OnAudioSendStatusChanged")
                .Add("MediaSendStatus", e.MediaSendStatus));

            // canSendAudio is read by OnAppMediaAudioReceived to gate outgoing audio.
            this.canSendAudio = (e.MediaSendStatus == MediaSendStatus.Active);
        }

        private void OnAudioMediaReceived(object sender, AudioMediaReceivedEventArgs e)
        {
            // Speakers whose msi has no known tag are left out, not reported as unknown.
            var activeSpeakers = e.Buffer.ActiveSpeakers
                .Select(msi => GetTagFromAudioMsi(msi))
                .Where(tag => tag.HasValue)
                .Select(tag => tag.Value)
                .ToArray();
            
            var bytes = new byte[e.Buffer.Length];
            // The native buffer is copied and then disposed at once, so the endpoint only ever
            // holds managed bytes.
            Marshal.Copy(e.Buffer.Data, bytes, 0, (int)e.Buffer.Length);
            e.Buffer.Dispose();
            this.appMediaEndpoint.SendRawAudioBuffer(bytes, 16000, activeSpeakers);
        }

        private void OnVideoSendStatusChanged(object sender, VideoSendStatusChangedEventArgs e)
        {
            this.canSendVideo = (e.MediaSendStatus == MediaSendStatus.Active);
            if (e.MediaSendStatus == MediaSendStatus.Active)
            {
                Debug.Assert(e.PreferredEncodedVideoSourceFormats != null,
                    "should always have video source formats when H.264 is configured");
                // This list is used both for gating outgoing frames and for the VSR sent to the
                // endpoint.
                this.videoFormatsPreferredByTeams = e.PreferredEncodedVideoSourceFormats;

                this.Logger.Debug(logOp => logOp
                    .Message("OnVideoSendStatusChanged")
                    .Add("MediaSendStatus", e.MediaSendStatus)
                    .Add("VideoFormatsPreferredByTeams", 
                    string.Join(";", this.videoFormatsPreferredByTeams)));

                // Update Vsr and Bitrates
                var vsrEntries = MakeVsrEntries(this.videoFormatsPreferredByTeams, this.availableVideoBitrate);
                this.appMediaEndpoint.SendVideoVsr(vsrEntries);
            }
            else
            {
                this.Logger.Debug(logOp => logOp
                    .Message("OnVideoSendStatusChanged")
                    .Add("MediaSendStatus", e.MediaSendStatus));
            }
        }

        private void OnVideoKeyFrameNeeded(object sender, VideoKeyFrameNeededEventArgs e)
        {
            this.appMediaEndpoint.SendVideoKeyFrameRequest();
        }

        private void OnVideoMediaReceived(object sender, VideoMediaReceivedEventArgs e)
        {
            var bytes = new byte[e.Buffer.Length];
            Marshal.Copy(e.Buffer.Data, bytes, 0, (int)e.Buffer.Length);
            e.Buffer.Dispose();
            var tag = this.GetTagFromVideoMsi(e.Buffer.MediaSourceId);
            // Throws if the socket id was not one of the receive sockets mapped in the
            // constructor.
            var streamIdx = this.recvVideoSocketIdToInputStreamIndexMap[e.SocketId];
            this.appMediaEndpoint.SendH264VideoBuffer((int)streamIdx, bytes, tag);
        }

        private void OnVbssKeyFrameNeeded(object sender, VideoKeyFrameNeededEventArgs e)
        {
            this.appMediaEndpoint.SendPresentationKeyFrameRequest();
        }

        private void OnVbssSendStatusChanged(object sender, VideoSendStatusChangedEventArgs e)
        {
            this.canSendVbss = (e.MediaSendStatus == MediaSendStatus.Active);
            if (e.MediaSendStatus == MediaSendStatus.Active)
            {
                // Screen sharing is gated only by this list, not by a suggested list as camera
                // video is.
                this.vbssFormatsPreferredByTeams = e.PreferredEncodedVideoSourceFormats;
                this.Logger.Debug(logOp => logOp
                    .Message("OnVbssSendStatusChanged")
                    .Add("MediaSendStatus", e.MediaSendStatus)
                    .Add("PreferredVbssFormats", 
                    string.Join(";", this.vbssFormatsPreferredByTeams)));

                // Screen-sharing VSR uses each format's own BitRate, with no bitrate split.
                var vsrEntries = this.vbssFormatsPreferredByTeams.Select(vf =>
                    new VsrEntry(vf.Width, vf.Height, vf.BitRate, vf.FrameRate)).ToImmutableList();
                this.appMediaEndpoint.SendPresentationVsr(vsrEntries);
            }
            else
            {
                this.Logger.Debug(logOp => logOp
                    .Message("OnVbssSendStatusChanged")
                    .Add("MediaSendStatus", e.MediaSendStatus));
            }
        }

        private void OnVbssMediaReceived(object sender, VideoMediaReceivedEventArgs e)
        {
            var bytes = new byte[e.Buffer.Length];
            Marshal.Copy(e.Buffer.Data, bytes, 0, (int)e.Buffer.Length);
            e.Buffer.Dispose();
            this.appMediaEndpoint.SendH264PresentationBuffer(bytes);
        }

        private void OnVsrReceived(object sender, VsrReceivedEventArgs e)
        {
            // Out-of-range indexes are logged and ignored, not thrown.
            if (e.StreamIdx < 0 || e.StreamIdx >= this.VideoRecvSockets.Count)
            {
                this.Logger.Warn()
                    .Message("Got VSR for out-of-range stream index")
                    .Add("StreamIdx", e.StreamIdx)
                    .Add("NumVideoRecvSockets", this.VideoRecvSockets.Count)
                    .Write();
                return;
            }

            lock (this.videoSubscriptionLock)
            {

                var recvSocket = this.VideoRecvSockets[e.StreamIdx];
                if ((e.VsrEntries).Count > 0)
                {
                    // Entry 0 is taken as the largest requested size. Heights of 1080 and above
                    // map to HD1080p, 720 to 1079 to HD720p, and anything lower to VGA.
                    var max = e.VsrEntries[0];
                    var videoResolution = VideoResolution.HD1080p;

                    if (max.MaxHeight < 1080)
                    {
                        videoResolution = VideoResolution.HD720p;
                        if (max.MaxHeight < 720)
                        {
                            videoResolution = VideoResolution.VGA;
                        }
                    }

                    this.SubscribeToVideoStream(e.StreamIdx, videoResolution, e.Tag);
                }
                else
                {
                    this.UnsubscribeFromVideoStream(e.StreamIdx);
                }
            }
        }

        private void OnVsrBitrateLimitReceived(object sender, VsrBitrateLimitReceivedEventArgs e)
        {
            // Greedily takes supported formats in list order while their estimated cost fits the
            // bitrate. The first format is always taken, even over budget. Example at 1000000:
            // 180p@15 costs about 29981 and 360p@30 about 239846, leaving about 730173. 720p@30
            // costs about 959386, so the loop stops with two formats.
            var remainingBitrate = (float)e.Bitrate;
            this.availableVideoBitrate = e.Bitrate;
            var vsrVideoFormats = new List<VideoFormat>();

            foreach (var videoFormat in this.supportedSendVideoFormats)
            {
                // The estimate is pixels per second times 0.0347. For example, 1920x1080@30 gives
                // 62208000 times 0.0347, about 2158618.
                var vfBitrate = videoFormat.Height * videoFormat.Width * videoFormat.FrameRate * 0.0347f;  // Normalized from CNG kernel
                if (vfBitrate > remainingBitrate && vsrVideoFormats.Count > 0)
                    break;

                vsrVideoFormats.Add(videoFormat);
                remainingBitrate -= vfBitrate;
            }

            List<VideoFormat> newVideoFormats;
            if (vsrVideoFormats.Count <= this.maxNumVideoSendStreams)
            {
                newVideoFormats = vsrVideoFormats;
            }
            else
            {
                // Too many supported video streams, likely 1080p on one stream and lots of small format on other stream 
                // This is a problem with Vsr with PCF (which is used when not 1080p). it does not look into the bitrates and frameformat/per second ... just blindly picks first N
                const int vsrAdjNum = 1; // How many video formats Vsr will accomidate for other profiles (270p), ignore if outside our stream index range
                // Keeps the first format plus the last maxNumVideoSendStreams minus 1. Example:
                // with 4 formats and a limit of 2, it keeps 320x180 and the last one, 1920x1080.
                var keepIndex = this.maxNumVideoSendStreams - vsrAdjNum;
                newVideoFormats = vsrVideoFormats.Take(vsrAdjNum).ToList();
                newVideoFormats.AddRange(vsrVideoFormats.Skip(vsrVideoFormats.Count - keepIndex));
            }

            this.Logger.Debug(logOp => logOp
                .Message("OnVsrBitrateLimitReceived")
                .Add("Bitrate", this.availableVideoBitrate)
                .Add("NewVideoFormats", string.Join(";", newVideoFormats))
            );

            Debug.Assert((newVideoFormats.Count <= this.maxNumVideoSendStreams));

            // Frames in formats outside this list are dropped from now on by
            // OnAppMediaVideoReceived.
            this.videoFormatsSuggestedByUs = newVideoFormats;

            // New Vsr message after update
            if (this.videoFormatsPreferredByTeams != null)
            {
                var vsrEntries = MakeVsrEntries(this.videoFormatsPreferredByTeams, this.availableVideoBitrate);
                this.appMediaEndpoint.SendVideoVsr(vsrEntries);
            }
            
            // Its important to introduce new streams to Teams through existing socket, otherwise the pipeline will assign zero bandwidth to new media streams
            this.VideoSendSocket.UpdateVideoSendCapability(new VideoSendCapability
            {
                SupportedSendVideoFormats = newVideoFormats,
                MaxConcurrentSendStreams = (uint)newVideoFormats.Count
            });
        }

        private static readonly VideoFormatComparer VideoFormatComparer = new VideoFormatComparer();

        private static List<VideoFormat> BaseSendVideoFormats { get; } = new List<VideoFormat>
        {
            VideoFormat.H264_320x180_15Fps,
            VideoFormat.H264_640x360_30Fps,
            VideoFormat.H264_1280x720_30Fps
        };

        private static List<VideoFormat> Additional1080pSendVideoFormats { get; } = new List<VideoFormat>
        {
            VideoFormat.H264_1920x1080_30Fps
        };

        private static IList<VideoFormat> SupportedSendVbssFormats { get; } = new List<VideoFormat>
        {
            VideoFormat.H264_1920x1080_30Fps,
            VideoFormat.H264_1920x1080_15Fps,
            VideoFormat.H264_1920x1080_7_5Fps,
            VideoFormat.H264_1920x1080_3_75Fps,
            VideoFormat.H264_1920x1080_1_875Fps
        };

        private static VideoFormat FindH264VideoFormat(int width, int height, VideoFrameRate frameRate)
        {
            var videoInfo = new VideoInfo(width, height, frameRate);
            return ToH264VideoFormat.TryGetValue(videoInfo, out var videoFormat)
                ? videoFormat
                : null;
        }

        /// <summary>
        /// Keys carry the exact frame-rate fraction. For example, 15/8 is 1.875 fps, so the
        /// endpoint's rational rate must match one of these keys to be sent.
        /// </summary>
        private static IDictionary<VideoInfo, VideoFormat> ToH264VideoFormat { get; } =
            new Dictionary<VideoInfo, VideoFormat>
            {
                // Set Teams SDK value to be largest frame rate of the two (nearest integer) by converting to float
                [new VideoInfo(320, 180, new VideoFrameRate(15, 8))] = VideoFormat.H264_320x180_1_875Fps,
                [new VideoInfo(320, 180, new VideoFrameRate(15, 4))] = VideoFormat.H264_320x180_3_75Fps,
                [new VideoInfo(320, 180, new VideoFrameRate(15, 2))] = VideoFormat.H264_320x180_7_5Fps,
                [new VideoInfo(320, 180, new VideoFrameRate(15, 1))] = VideoFormat.H264_320x180_15Fps,
                [new VideoInfo(424, 240, new VideoFrameRate(15, 1))] = VideoFormat.H264_424x240_15Fps,
                [new VideoInfo(640, 360, new VideoFrameRate(15, 1))] = VideoFormat.H264_640x360_15Fps,
                [new VideoInfo(640, 360, new VideoFrameRate(30, 1))] = VideoFormat.H264_640x360_30Fps,
                [new VideoInfo(960, 540, new VideoFrameRate(30, 1))] = VideoFormat.H264_960x540_30Fps,
                [new VideoInfo(1280, 720, new VideoFrameRate(15, 8))] = VideoFormat.H264_1280x720_1_875Fps,
                [new VideoInfo(1280, 720, new VideoFrameRate(15, 4))] = VideoFormat.H264_1280x720_3_75Fps,
                [new VideoInfo(1280, 720, new VideoFrameRate(15, 2))] = VideoFormat.H264_1280x720_7_5Fps,
                [new VideoInfo(1280, 720, new VideoFrameRate(15, 1))] = VideoFormat.H264_1280x720_15Fps,
                [new VideoInfo(1280, 720, new VideoFrameRate(30, 1))] = VideoFormat.H264_1280x720_30Fps,
                [new VideoInfo(1920, 1080, new VideoFrameRate(15, 8))] = VideoFormat.H264_1920x1080_1_875Fps,
                [new VideoInfo(1920, 1080, new VideoFrameRate(15, 4))] = VideoFormat.H264_1920x1080_3_75Fps,
                [new VideoInfo(1920, 1080, new VideoFrameRate(15, 2))] = VideoFormat.H264_1920x1080_7_5Fps,
                [new VideoInfo(1920, 1080, new VideoFrameRate(15, 1))] = VideoFormat.H264_1920x1080_15Fps,
                [new VideoInfo(1920, 1080, new VideoFrameRate(30, 1))] = VideoFormat.H264_1920x1080_30Fps,
            };

        /// <summary>
        /// Records what was requested on one receive socket. A null Msi means no subscription is
        /// active yet and the request can be retried.
        /// </summary>
        private class VideoReceiveSocketSubscriptionData
        {
            public VideoReceiveSocketSubscriptionData(VideoResolution videoResolution, uint tag, uint? msi)
            {
                this.VideoResolution = videoResolution;
                this.Tag = tag;
                this.Msi = msi;
            }

            public VideoResolution VideoResolution { get; }

            public uint Tag { get; }

            public uint? Msi { get; }

            public bool Subscribed => this.Msi.HasValue;
        }

        // References
        private readonly int maxNumVideoSendStreams;
        private readonly ILocalMediaSession mediaSession;
        private readonly VideoReceiveSocketSubscriptionData[] videoRecvSocketSubscriptions;
        private readonly IDictionary<int, uint> recvVideoSocketIdToInputStreamIndexMap = new Dictionary<int, uint>();
        private readonly List<VideoFormat> supportedSendVideoFormats;

        // Lock
        private readonly object videoSubscriptionLock = new object();

        // Modifiable objects
        private IAppMediaEndpoint appMediaEndpoint;

        // Scalars
        private int dying = 0;
        private long videoBuffersSent;
        private long vbssBuffersSent;
        private bool canSendAudio = false;
        private bool canSendVideo = false;
        private bool canSendVbss = false;
        /// <summary>
        /// Used as the bitrate until the first limit event arrives.
        /// </summary>
        private uint availableVideoBitrate = 10000000;

        // Immutable
        private IReadOnlyDictionary<uint, ParticipantMsiDesc> tagToMsiMap = ImmutableDictionary<uint, ParticipantMsiDesc>.Empty;
        private IReadOnlyDictionary<uint, uint> audioMsiToTagMap = ImmutableDictionary<uint, uint>.Empty;
        private IReadOnlyDictionary<uint, uint> videoMsiToTagMap = ImmutableDictionary<uint, uint>.Empty;

        // Management
        private IList<VideoFormat> videoFormatsPreferredByTeams;
        private IList<VideoFormat> vbssFormatsPreferredByTeams;
        private IList<VideoFormat> videoFormatsSuggestedByUs;
    }
}
