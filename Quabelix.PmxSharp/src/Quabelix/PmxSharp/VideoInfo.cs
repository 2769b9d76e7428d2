/*
 * Width, height and frame rate of a video stream, laid out as the native engine reads it. Equal
 * when all three are.
 */
using System;
using System.Runtime.InteropServices;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct VideoInfo : IEquatable<VideoInfo>
	{
		private readonly int width;
		private readonly int height;
		private readonly VideoFrameRate frameRate;

		public VideoInfo(int width, int height, VideoFrameRate frameRate)
		{
			this.width = width;
			this.height = height;
			this.frameRate = frameRate;
		}

		public static bool operator ==(VideoInfo left, VideoInfo right) => left.Equals(right);
		public static bool operator !=(VideoInfo left, VideoInfo right) => !(left == right);

		public bool Equals(VideoInfo other) =>
			this.width == other.width && this.height == other.height && this.frameRate == other.frameRate;
		public override bool Equals(object obj) => obj is VideoInfo other && this.Equals(other);
		public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.width, this.height, this.frameRate);
	}
}
