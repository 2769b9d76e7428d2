// Stand-in for the media SDK's video formats: H.264 at a size and frame rate, with the bitrate a
// stream of that format takes (here 0.1 bit per pixel and frame).
using System;
using System.Globalization;

namespace Microsoft.Skype.Bots.Media
{
    /// <summary>
    /// Only H.264 formats exist here, and a format carries no color format; the real SDK's
    /// VideoFormat also defines raw NV12 formats.
    /// </summary>
    public sealed class VideoFormat : IEquatable<VideoFormat>
    {
        public static readonly VideoFormat H264_320x180_1_875Fps = new VideoFormat(320, 180, 1.875f);
        public static readonly VideoFormat H264_320x180_3_75Fps = new VideoFormat(320, 180, 3.75f);
        public static readonly VideoFormat H264_320x180_7_5Fps = new VideoFormat(320, 180, 7.5f);
        public static readonly VideoFormat H264_320x180_15Fps = new VideoFormat(320, 180, 15f);
        public static readonly VideoFormat H264_424x240_15Fps = new VideoFormat(424, 240, 15f);
        public static readonly VideoFormat H264_640x360_15Fps = new VideoFormat(640, 360, 15f);
        public static readonly VideoFormat H264_640x360_30Fps = new VideoFormat(640, 360, 30f);
        public static readonly VideoFormat H264_960x540_30Fps = new VideoFormat(960, 540, 30f);
        public static readonly VideoFormat H264_1280x720_1_875Fps = new VideoFormat(1280, 720, 1.875f);
        public static readonly VideoFormat H264_1280x720_3_75Fps = new VideoFormat(1280, 720, 3.75f);
        public static readonly VideoFormat H264_1280x720_7_5Fps = new VideoFormat(1280, 720, 7.5f);
        public static readonly VideoFormat H264_1280x720_15Fps = new VideoFormat(1280, 720, 15f);
        public static readonly VideoFormat H264_1280x720_30Fps = new VideoFormat(1280, 720, 30f);
        public static readonly VideoFormat H264_1920x1080_1_875Fps = new VideoFormat(1920, 1080, 1.875f);
        public static readonly VideoFormat H264_1920x1080_3_75Fps = new VideoFormat(1920, 1080, 3.75f);
        public static readonly VideoFormat H264_1920x1080_7_5Fps = new VideoFormat(1920, 1080, 7.5f);
        public static readonly VideoFormat H264_1920x1080_15Fps = new VideoFormat(1920, 1080, 15f);
        public static readonly VideoFormat H264_1920x1080_30Fps = new VideoFormat(1920, 1080, 30f);

        private VideoFormat(int width, int height, float frameRate)
        {
            this.Width = width;
            this.Height = height;
            this.FrameRate = frameRate;
            this.BitRate = (uint)(width * height * frameRate * 0.1f);
        }

        public int Width { get; }

        public int Height { get; }

        public float FrameRate { get; }

        public uint BitRate { get; }

        public static bool operator ==(VideoFormat left, VideoFormat right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(VideoFormat left, VideoFormat right) => !(left == right);

        public bool Equals(VideoFormat other) =>
            other is not null && this.Width == other.Width && this.Height == other.Height && this.FrameRate == other.FrameRate;

        public override bool Equals(object obj) => this.Equals(obj as VideoFormat);

        public override int GetHashCode() => (this.Width * 31 + this.Height) * 31 + this.FrameRate.GetHashCode();

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "H264 {0}x{1} {2}fps", this.Width, this.Height, this.FrameRate);
    }
}
