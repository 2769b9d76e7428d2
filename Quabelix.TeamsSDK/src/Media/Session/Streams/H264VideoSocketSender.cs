/*
 * Sends single-stream H.264 video buffers to a video socket, passing on only buffers whose format
 * equals the one format Teams last asked for in an Active send status event. That stored format is
 * both the gate that allows sending and the filter applied to each buffer. Status changes
 * republish it as VideoSourceRequest, and key frame requests become a plain VideoKeyFrameRequest.
 * Bit rate limits go straight to the socket's bandwidth limit, and SendVideoBuffer disposes any
 * buffer it does not send.
 */
using System;
using System.Linq;

using Microsoft.Skype.Bots.Media;

using Quabelix.Logging;
using Quabelix.TeamsSDK.Media.Internal;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    ///  https://docs.microsoft.com/en-us/skype/application-sharing/media-sdk/api/microsoft.skype.bots.media.videosocket
    /// </summary>
    public sealed class H264VideoSocketSender : IH264VideoSendStream, IDisposable
    {
        private readonly IVideoSocket videoSendSocket;
        public H264VideoSocketSender(IVideoSocket videoSendSocket, ILogger logger)
        {
            this.videoSendSocket = videoSendSocket ?? throw new ArgumentNullException(nameof(videoSendSocket));

            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this.videoSendSocket.VideoSendStatusChanged += OnVideoSendStatusChanged;
            this.videoSendSocket.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
        }

        public event EventHandler<H264VideoSourceRequestEventArgs> VideoSourceRequest;
        public event EventHandler<EventArgs> VideoKeyFrameRequest;

        private ILogger Logger { get; }
        /// <summary>
        /// Null means sending is off. Only OnVideoSendStatusChanged sets it.
        /// </summary>
        private VideoFormat videoSendFormatPreferredByTeams;
        private static readonly VideoFormatComparer VideoFormatComparer = new VideoFormatComparer();
        private bool CanSendVideo { get => videoSendFormatPreferredByTeams != null; }

        public void Dispose()
        {
            videoSendSocket.VideoSendStatusChanged -= OnVideoSendStatusChanged;
            videoSendSocket.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
        }

        /// <summary>
        /// Unlike the simulcast sender, no format choice happens here: the socket receives the
        /// limit unchanged. The three listed exception types are logged as warnings instead of
        /// thrown.
        /// </summary>
        public void SetVideoSendBitRateLimit(uint bitsPerSecond)
        {
            try
            {
                videoSendSocket.SetSendBandwidthLimit(bitsPerSecond);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                Logger.Warn(e);
            }
        }

        /// <summary>
        /// Takes ownership of the buffer. It is disposed when sending is off or the format does not
        /// match; send errors of the three listed types are logged after disposing, and any other
        /// exception disposes the buffer and is rethrown.
        /// </summary>
        public void SendVideoBuffer(VideoMediaBuffer videoMediaBuffer)
        {
            if (!CanSendVideo)
            {
                videoMediaBuffer.Dispose();
                return;
            }

            // A buffer in any other format, compared under VideoFormatComparer, is dropped without
            // logging.
            var containsVideoFormat = VideoFormatComparer.Equals(videoSendFormatPreferredByTeams, videoMediaBuffer.VideoFormat);
            if (!containsVideoFormat)
            {
                videoMediaBuffer.Dispose();
                return;
            }

            try
            {
                videoSendSocket.Send(videoMediaBuffer);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                Logger.Error()
                      .Exception(e)
                      .Message($"Caught {e.GetType()} when sending video to socket")
                      .Add("MediaType", videoSendSocket.MediaType)
                      .Add("SendVideoFormat", videoMediaBuffer.VideoFormat)
                      .Write();
                videoMediaBuffer.Dispose();
            }
            catch (Exception)
            {
                videoMediaBuffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The formats in the request are not passed on, since this sender has only one stream.
        /// </summary>
        private void OnVideoKeyFrameNeeded(object sender, VideoKeyFrameNeededEventArgs e)
        {
            VideoKeyFrameRequest?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An Active event must carry exactly one format. Otherwise it is logged and ignored,
        /// keeping the previous state and raising nothing. A non-Active status clears the format,
        /// so the VideoSourceRequest raised afterward carries null.
        /// </summary>
        private void OnVideoSendStatusChanged(object sender, VideoSendStatusChangedEventArgs e)
        {
            if (e.MediaSendStatus == MediaSendStatus.Active)
            {
                if (e.PreferredEncodedVideoSourceFormats.Length != 1)
                {
                    Logger.Warn(logOp => logOp.Message("Got unexpected number of video formats")
                                               .Add("MediaType", videoSendSocket.MediaType)
                                               .Add("MediaSendStatus", e.MediaSendStatus)
                                               .Add("PreferredEncodedVideoSourceFormats", string.Join(";", e.PreferredEncodedVideoSourceFormats.ToList())));
                    return;
                }

                videoSendFormatPreferredByTeams = e.PreferredEncodedVideoSourceFormats.Single();
            }
            else
            {
                videoSendFormatPreferredByTeams = null;
            }

            Logger.Debug(logOp => logOp.Message("OnVideoSendStatusChanged")
                                       .Add("MediaType", videoSendSocket.MediaType)
                                       .Add("MediaSendStatus", e.MediaSendStatus)
                                       .Add("VideoSendFormatPreferredByTeams", videoSendFormatPreferredByTeams));

            // Announce what formats are preferred by Teams.
            VideoSourceRequest?.Invoke(this, new H264VideoSourceRequestEventArgs(videoSendFormatPreferredByTeams));
        }
    }
}
