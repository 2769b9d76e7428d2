using System;

namespace Quabelix.Gateway.Media.Pmx
{
	public sealed class VsrBitrateLimitReceivedEventArgs : EventArgs
	{
		/// <summary>
		/// Bitrate is kept exactly as received, with no range check.
		/// </summary>
		public VsrBitrateLimitReceivedEventArgs(uint bitrate) => Bitrate = bitrate;

		public uint Bitrate { get; }
	}
}
