/*
 * One layer of a video source request: the payload type, the largest size, the least bitrate and
 * the frame rate asked for. Laid out as the native engine reads and writes it.
 */
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	[StructLayout(LayoutKind.Sequential)]
	public readonly struct VsrEntry
	{
		private readonly byte payloadType;
		private readonly ushort maxWidth;
		private readonly ushort maxHeight;
		private readonly uint minBps;
		private readonly float fps;

		public VsrEntry(byte payloadType, ushort maxWidth, ushort maxHeight, uint minBps, float fps)
		{
			this.payloadType = payloadType;
			this.maxWidth = maxWidth;
			this.maxHeight = maxHeight;
			this.minBps = minBps;
			this.fps = fps;
		}

		public ushort MaxWidth => this.maxWidth;

		public ushort MaxHeight => this.maxHeight;

		public uint MinBps => this.minBps;

		public float Fps => this.fps;
	}
}
