/*
 * A frame rate as a fraction, in the form media caps carry it (framerate=(fraction)N/D). Equal
 * when numerator and denominator are, so a rate parsed from caps finds its entry in a table.
 */
using System;
using System.Runtime.InteropServices;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct VideoFrameRate : IEquatable<VideoFrameRate>
	{
		public static readonly VideoFrameRate Fps1_875 = new VideoFrameRate(15, 8);
		public static readonly VideoFrameRate Fps3_75 = new VideoFrameRate(15, 4);
		public static readonly VideoFrameRate Fps7_5 = new VideoFrameRate(15, 2);
		public static readonly VideoFrameRate Fps15 = new VideoFrameRate(15, 1);
		public static readonly VideoFrameRate Fps30 = new VideoFrameRate(30, 1);

		private readonly int fpsN;
		private readonly int fpsD;

		public VideoFrameRate(int fpsN, int fpsD)
		{
			this.fpsN = fpsN;
			this.fpsD = fpsD;
		}

		public int FpsN => this.fpsN;

		public int FpsD => this.fpsD;

		public static bool operator ==(VideoFrameRate left, VideoFrameRate right) => left.Equals(right);
		public static bool operator !=(VideoFrameRate left, VideoFrameRate right) => !(left == right);

		public bool Equals(VideoFrameRate other) => this.fpsN == other.fpsN && this.fpsD == other.fpsD;
		public override bool Equals(object obj) => obj is VideoFrameRate other && this.Equals(other);
		public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.fpsN, this.fpsD);
	}
}
