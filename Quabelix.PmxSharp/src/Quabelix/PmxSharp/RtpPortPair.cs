/*
 * Value pair of an RTP endpoint and an RTCP endpoint, equal when both RtpPort members are equal.
 */
using System;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Wrapper around a <see cref="Quabelix.PmxSharp.RtpPort"/> for an RTP port and another
	/// <see cref="Quabelix.PmxSharp.RtpPort"/> for an RTCP port.
	/// </summary>
	public readonly struct RtpPortPair : IEquatable<RtpPortPair>
	{
		private readonly RtpPort rtp;
		private readonly RtpPort rtcp;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Quabelix.PmxSharp.RtpPortPair"/> struct.
		/// </summary>
		/// <param name="rtp">RTP port.</param>
		/// <param name="rtcp">RTCP port.</param>
		public RtpPortPair(RtpPort rtp, RtpPort rtcp)
		{
			// Both parts are stored as given; nothing checks that they share an address or that
			// their ports differ.
			this.rtp = rtp;
			this.rtcp = rtcp;
		}

		/// <summary>
		/// RTP port.
		/// </summary>
		/// <value>RTP port.</value>
		public RtpPort Rtp => this.rtp;

		/// <summary>
		/// RTCP port.
		/// </summary>
		/// <value>RTCP port.</value>
		public RtpPort Rtcp => this.rtcp;

		#region System.IEquatable<T>
		public static bool operator ==(RtpPortPair left, RtpPortPair right) => left.Equals(right);
		public static bool operator !=(RtpPortPair left, RtpPortPair right) => !(left == right);

		/// <summary>
		/// Uses RtpPort's ==, which compares address text and port, so pairs built from equal
		/// addresses and ports compare equal, while swapping rtp and rtcp gives an unequal pair
		/// unless both are the same.
		/// </summary>
		public bool Equals(RtpPortPair other) => this.rtp == other.rtp && this.rtcp == other.rtcp;
		public override bool Equals(object obj) => obj is RtpPortPair && this.Equals((RtpPortPair)obj);
		public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.rtp, this.rtcp);
		#endregion
	}
}
