/*
 * Maps resolution and frame-rate combinations to H.264 send formats and hands out the format lists
 * used when video and screen-share sockets are configured. The camera list is a fixed base set,
 * with 1080p added only on request. The screen-share list is fixed and returned as is. The class
 * holds only static tables, so the Shared instance and any new instance give the same answers.
 */
using System.Collections.Generic;
using Quabelix.PmxSharp;
using Microsoft.Skype.Bots.Media;
using VideoFormat = Microsoft.Skype.Bots.Media.VideoFormat;

namespace Quabelix.Gateway.Media.Teams
{
    /// <inheritdoc />
    public class MediaUtilities : IMediaUtilities
    {
        /// <summary>
        /// Each lookup builds a fresh VideoInfo as the key, so it finds an entry only if VideoInfo
        /// equality and hashing compare width, height and rate by value.
        /// </summary>
        private static readonly IDictionary<VideoInfo, VideoFormat> ToH264VideoFormat = new Dictionary<VideoInfo, VideoFormat>
        {
            [new VideoInfo(320, 180, VideoFrameRate.Fps1_875)] = VideoFormat.H264_320x180_1_875Fps,
            [new VideoInfo(320, 180, VideoFrameRate.Fps3_75)]  = VideoFormat.H264_320x180_3_75Fps,
            [new VideoInfo(320, 180, VideoFrameRate.Fps7_5)]   = VideoFormat.H264_320x180_7_5Fps,
            [new VideoInfo(320, 180, VideoFrameRate.Fps15)]    = VideoFormat.H264_320x180_15Fps,

            [new VideoInfo(424, 240, VideoFrameRate.Fps15)] = VideoFormat.H264_424x240_15Fps,

            [new VideoInfo(640, 360, VideoFrameRate.Fps15)] = VideoFormat.H264_640x360_15Fps,
            [new VideoInfo(640, 360, VideoFrameRate.Fps30)] = VideoFormat.H264_640x360_30Fps,

            [new VideoInfo(960, 540, VideoFrameRate.Fps30)] = VideoFormat.H264_960x540_30Fps,

            [new VideoInfo(1280, 720, VideoFrameRate.Fps1_875)] = VideoFormat.H264_1280x720_1_875Fps,
            [new VideoInfo(1280, 720, VideoFrameRate.Fps3_75)]  = VideoFormat.H264_1280x720_3_75Fps,
            [new VideoInfo(1280, 720, VideoFrameRate.Fps7_5)]   = VideoFormat.H264_1280x720_7_5Fps,
            [new VideoInfo(1280, 720, VideoFrameRate.Fps15)]    = VideoFormat.H264_1280x720_15Fps,
            [new VideoInfo(1280, 720, VideoFrameRate.Fps30)]    = VideoFormat.H264_1280x720_30Fps,

            [new VideoInfo(1920, 1080, VideoFrameRate.Fps1_875)] = VideoFormat.H264_1920x1080_1_875Fps,
            [new VideoInfo(1920, 1080, VideoFrameRate.Fps3_75)]  = VideoFormat.H264_1920x1080_3_75Fps,
            [new VideoInfo(1920, 1080, VideoFrameRate.Fps7_5)]   = VideoFormat.H264_1920x1080_7_5Fps,
            [new VideoInfo(1920, 1080, VideoFrameRate.Fps15)]    = VideoFormat.H264_1920x1080_15Fps,
            [new VideoInfo(1920, 1080, VideoFrameRate.Fps30)]    = VideoFormat.H264_1920x1080_30Fps,
        };

        /// <summary>
        /// Camera send formats offered in every case. The only 720p entry is the 30 fps one, and no
        /// 1080p entry is included.
        /// </summary>
        private static readonly List<VideoFormat> BaseSendVideoFormats = new List<VideoFormat>
        {
            VideoFormat.H264_320x180_1_875Fps,

            VideoFormat.H264_320x180_3_75Fps,

            VideoFormat.H264_320x180_7_5Fps,

            VideoFormat.H264_320x180_15Fps,

            VideoFormat.H264_424x240_15Fps,

            VideoFormat.H264_640x360_15Fps,
            VideoFormat.H264_640x360_30Fps,

            VideoFormat.H264_960x540_30Fps,

            VideoFormat.H264_1280x720_30Fps,
        };

        /// <summary>
        /// Appended only when GetSupportedVideoFormats is called with allow1080p set.
        /// </summary>
        private static readonly List<VideoFormat> Additional1080pSendVideoFormats = new List<VideoFormat>
        {
            VideoFormat.H264_1920x1080_30Fps,
        };

        /// <summary>
        /// Screen-share send formats, all 1920x1080, listed from the highest frame rate to the
        /// lowest.
        /// </summary>
        private static readonly IList<VideoFormat> SupportedSendVbssFormats = new List<VideoFormat>
        {
            VideoFormat.H264_1920x1080_30Fps,
            VideoFormat.H264_1920x1080_15Fps,
            VideoFormat.H264_1920x1080_7_5Fps,
            VideoFormat.H264_1920x1080_3_75Fps,
            VideoFormat.H264_1920x1080_1_875Fps,
        };

        /// <summary>
        /// A process-wide instance; it carries no per-instance state.
        /// </summary>
        public static IMediaUtilities Shared { get; } = new MediaUtilities();

        /// <inheritdoc />
        public VideoFormat FindH264VideoFormat(int width, int height, VideoFrameRate frameRate)
        {
            var videoInfo = new VideoInfo(width, height, frameRate);
            // The result of TryGetValue is ignored, so a combination not in the table, such as
            // 424x240 at 30 fps, gives default(VideoFormat) instead of throwing.
            ToH264VideoFormat.TryGetValue(videoInfo, out var videoFormat);
            return videoFormat;
        }

        /// <inheritdoc />
        public IList<VideoFormat> GetSupportedVideoFormats(bool allow1080p)
        {
            // A new list on each call, so a caller that adds or removes entries leaves the static
            // base list unchanged.
            var videoFormats = new List<VideoFormat>(BaseSendVideoFormats);

            // With allow1080p false the result holds the 9 base formats; with true it holds 10,
            // and 1920x1080 at 30 fps comes last.
            if (allow1080p)
            {
                videoFormats.AddRange(Additional1080pSendVideoFormats);
            }

            return videoFormats;
        }

        /// <inheritdoc />
        public IList<VideoFormat> GetSupportedVbssFormats() => SupportedSendVbssFormats;
    }
}
