/*
 * Sends H.264 simulcast video buffers to a video socket by reconciling two format lists. One list
 * holds the formats this side suggests, chosen from the supported list under a bit rate budget and
 * a stream cap. The other holds the formats Teams prefers, taken from the socket's send status
 * events. A buffer is sent only when its format appears in both lists; otherwise it is disposed.
 * Status changes are republished as VideoSourceRequest so the producer can switch encodings, key
 * frame requests are split into one VideoKeyFrameRequest per format, and the socket handlers
 * attached in the constructor are detached in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using Microsoft.Skype.Bots.Media;

using Quabelix.Logging;
using Quabelix.TeamsSDK.Media.Internal;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    ///  https://docs.microsoft.com/en-us/skype/application-sharing/media-sdk/api/microsoft.skype.bots.media.videosocket
    /// </summary>
    public sealed class H264SimulcastVideoSocketSender : IH264SimulcastVideoSendStreams, IDisposable
    {
        private readonly IVideoSocket videoSendSocket;
        /// <summary>
        /// Order matters here. SetVideoSendBitRateLimit walks this list from the start and keeps a
        /// prefix, then may trim that prefix to its first entry plus its last entries.
        /// </summary>
        private readonly IImmutableList<VideoFormat> videoSendFormatsSupportedByUs;
        private readonly int maxNumVideoSendStreams;
        public H264SimulcastVideoSocketSender(IVideoSocket videoSendSocket, IList<VideoFormat> videoSendFormatsSupportedByUs, int maxNumVideoSendStreams, ILogger logger)
        {
            this.videoSendSocket = videoSendSocket ?? throw new ArgumentNullException(nameof(videoSendSocket));
            if (videoSendFormatsSupportedByUs == null)
            {
                throw new ArgumentNullException(nameof(videoSendFormatsSupportedByUs));
            }

            this.videoSendFormatsSupportedByUs = videoSendFormatsSupportedByUs.ToImmutableList();
            this.maxNumVideoSendStreams = maxNumVideoSendStreams;

            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Until SetVideoSendBitRateLimit runs, every supported format counts as suggested and
            // no stream cap is applied.
            videoSendFormatsSuggestedByUs = new List<VideoFormat>(this.videoSendFormatsSupportedByUs);
            this.videoSendSocket.VideoSendStatusChanged += OnVideoSendStatusChanged;
            this.videoSendSocket.VideoKeyFrameNeeded += OnVideoKeyFrameNeeded;
        }

        public event EventHandler<H264SimulcastVideoSourceRequestEventArgs> VideoSourceRequest;
        public event EventHandler<H264SimulcastVideoKeyFrameRequestEventArgs> VideoKeyFrameRequest;

        private ILogger Logger { get; }
        /// <summary>
        /// Empty until the socket reports Active, so CanSendVideo is false and SendVideoBuffer
        /// drops everything until then.
        /// </summary>
        private IList<VideoFormat> videoSendFormatsPreferredByTeams = new List<VideoFormat>();
        private IList<VideoFormat> videoSendFormatsSuggestedByUs;
        private static readonly VideoFormatComparer VideoFormatComparer = new VideoFormatComparer();
        private bool CanSendVideo { get => videoSendFormatsPreferredByTeams.Any(); }

        public void Dispose()
        {
            videoSendSocket.VideoSendStatusChanged -= OnVideoSendStatusChanged;
            videoSendSocket.VideoKeyFrameNeeded -= OnVideoKeyFrameNeeded;
        }

        /// <summary>
        /// Each format costs width × height × frame rate × 0.0347 bits per second, charged against
        /// the limit in list order. Example: 1280×720 at 30 fps costs 27,648,000 × 0.0347 =
        /// 959,385.6. Under a limit of 1,500,000 that leaves 540,614.4, so a following 640×360 at
        /// 30 fps format (cost 239,846.4) also fits and leaves 300,768.
        /// </summary>
        public void SetVideoSendBitRateLimit(uint bitsPerSecond)
        {
            var bitsPerSecondRemaining = (float)bitsPerSecond;

            var videoSendFormatsSuggestedByUs = new List<VideoFormat>();
            foreach (var videoSendFormatSupportedByUs in videoSendFormatsSupportedByUs)
            {
                var rectanglesPerSecondDesired = videoSendFormatSupportedByUs.Width * videoSendFormatSupportedByUs.Height * videoSendFormatSupportedByUs.FrameRate;
                var budgetInUnitsPerSecondDesired = rectanglesPerSecondDesired * 0.0347f;

                // The Count > 0 test keeps the first format even when it alone exceeds the limit,
                // so the suggestion is empty only when the supported list is. The walk stops at
                // the first format that does not fit, even if a later, cheaper one would.
                if (budgetInUnitsPerSecondDesired > bitsPerSecondRemaining && videoSendFormatsSuggestedByUs.Count > 0)
                {
                    break;
                }

                videoSendFormatsSuggestedByUs.Add(videoSendFormatSupportedByUs);
                bitsPerSecondRemaining -= budgetInUnitsPerSecondDesired;
            }

            // Failsafe:
            // Ensure we don't send more than maxNumVideoSendStreams.
            // Keep the first one and the last ones in the list if we have more than that.
            List<VideoFormat> limitedVideoSendFormats;
            // Example with maxNumVideoSendStreams 3 and five suggested formats A–E: Take(1) keeps
            // A and Skip(5 − 2) keeps D and E, giving A, D, E.
            if (videoSendFormatsSuggestedByUs.Count <= maxNumVideoSendStreams)
            {
                limitedVideoSendFormats = videoSendFormatsSuggestedByUs;
            }
            else
            {
                limitedVideoSendFormats = videoSendFormatsSuggestedByUs.Take(1).ToList();
                limitedVideoSendFormats.AddRange(videoSendFormatsSuggestedByUs.Skip(videoSendFormatsSuggestedByUs.Count - (maxNumVideoSendStreams - 1)));
            }

            this.videoSendFormatsSuggestedByUs = limitedVideoSendFormats;

            // The capability advertises exactly the trimmed list and sets the concurrent stream
            // count to its length. If the update throws one of the three listed exception types,
            // only a warning is logged, and the new suggestion still applies locally, so
            // SendVideoBuffer filters by it either way.
            var videoSendCapability = new VideoSendCapability
            {
                SupportedSendVideoFormats = this.videoSendFormatsSuggestedByUs,
                MaxConcurrentSendStreams = (uint)this.videoSendFormatsSuggestedByUs.Count
            };

            try
            {
                videoSendSocket.UpdateVideoSendCapability(videoSendCapability);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is InvalidOperationException || e is SkypeMediaException)
            {
                Logger.Warn(e);
            }
        }

        /// <summary>
        /// Takes ownership of the buffer. It is dropped and disposed while Teams prefers no
        /// formats, or when its format is missing from either list. Send errors of the three listed
        /// types are logged and the buffer disposed; any other exception disposes the buffer and is
        /// rethrown.
        /// </summary>
        public void SendVideoBuffer(VideoMediaBuffer videoMediaBuffer)
        {
            if (!CanSendVideo)
            {
                videoMediaBuffer.Dispose();
                return;
            }

            // Both lists are checked under VideoFormatComparer. A format Teams asks for but this
            // side stopped suggesting after a bit rate change is dropped, and so is the reverse
            // case; the debug log records both lists.
            var containsVideoFormat = videoSendFormatsPreferredByTeams.Contains(videoMediaBuffer.VideoFormat, VideoFormatComparer);
            var containsSuggestedVideoFormat = videoSendFormatsSuggestedByUs.Contains(videoMediaBuffer.VideoFormat, VideoFormatComparer);
            if (!containsVideoFormat || !containsSuggestedVideoFormat)
            {
                var videoFormat = videoMediaBuffer.VideoFormat;
                Logger.Debug(logOp => logOp.Message("Buffer dropped, not a subset of preferred/suggested video formats")
                                           .Add("MediaType", videoSendSocket.MediaType)
                                           .Add("SendVideoFormat", videoFormat)
                                           .Add("VideoFormatsPreferredByTeams", string.Join(";", videoSendFormatsPreferredByTeams))
                                           .Add("VideoFormatsSuggestedByUs", string.Join(";", videoSendFormatsSuggestedByUs)));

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
        /// Each format in the socket's request becomes its own event, so a handler sees one format
        /// at a time.
        /// </summary>
        private void OnVideoKeyFrameNeeded(object sender, VideoKeyFrameNeededEventArgs e)
        {
            foreach (var videoFormat in e.VideoFormats)
            {
                VideoKeyFrameRequest?.Invoke(this, new H264SimulcastVideoKeyFrameRequestEventArgs(videoFormat));
            }
        }

        /// <summary>
        /// An Active status carrying more formats than maxNumVideoSendStreams is logged and
        /// ignored: the previous preferred list stays and no VideoSourceRequest is raised. Any
        /// non-Active status clears the list. After an accepted change, subscribers receive an
        /// immutable copy of the list, which is empty once sending stops.
        /// </summary>
        private void OnVideoSendStatusChanged(object sender, VideoSendStatusChangedEventArgs e)
        {
            if (e.MediaSendStatus == MediaSendStatus.Active)
            {
                if (e.PreferredEncodedVideoSourceFormats.Length > maxNumVideoSendStreams)
                {
                    Logger.Warn(logOp => logOp.Message("Got unexpected number of video formats")
                                               .Add("MediaType", videoSendSocket.MediaType)
                                               .Add("MediaSendStatus", e.MediaSendStatus)
                                               .Add("PreferredEncodedVideoSourceFormats", string.Join(";", e.PreferredEncodedVideoSourceFormats.ToList())));
                    return;
                }

                videoSendFormatsPreferredByTeams = e.PreferredEncodedVideoSourceFormats;
            }
            else
            {
                videoSendFormatsPreferredByTeams = Array.Empty<VideoFormat>();
            }

            Logger.Debug(logOp => logOp.Message("OnVideoSendStatusChanged")
                                       .Add("MediaType", videoSendSocket.MediaType)
                                       .Add("MediaSendStatus", e.MediaSendStatus)
                                       .Add("VideoSendFormatsPreferredByTeams", string.Join(";", videoSendFormatsPreferredByTeams)));

            // Announce what formats are preferred by Teams.
            VideoSourceRequest?.Invoke(this, new H264SimulcastVideoSourceRequestEventArgs(videoSendFormatsPreferredByTeams.ToImmutableList()));
        }
    }
}
