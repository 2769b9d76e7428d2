/*
 * A video source request: the stream (SSRC) it is about, the source (MSI) wanted on it and the
 * layers asked for.
 */
using System;
using System.Collections.Immutable;

namespace Quabelix.PmxSharp
{
	public sealed class Vsr
	{
		public Vsr(uint ssrc, uint msi, IImmutableList<VsrEntry> entries)
		{
			this.Ssrc = ssrc;
			this.Msi = msi;
			this.Entries = entries ?? throw new ArgumentNullException(nameof(entries));
		}

		public uint Ssrc { get; }

		public uint Msi { get; }

		public IImmutableList<VsrEntry> Entries { get; }
	}
}
