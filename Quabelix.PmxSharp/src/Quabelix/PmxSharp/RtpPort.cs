/*
 * Immutable address and port pair compared by value; the address is stored as its text form.
 */
using System;
using System.Net;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Wrapper around a <see cref="System.Net.IPAddress"/> and a port number.
	/// </summary>
	public readonly struct RtpPort : IEquatable<RtpPort>
	{
		private readonly string ip;
		private readonly int port;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Quabelix.PmxSharp.RtpPort"/> struct.
		/// </summary>
		/// <param name="ip">IP address.</param>
		/// <param name="port">Port number.</param>
		public RtpPort(IPAddress ip, int port)
		{
			// Keeps ip.ToString(), so a null address throws ArgumentNullException; the port is
			// stored without any range check.
			this.ip = ip?.ToString() ?? throw new ArgumentNullException(nameof(ip));
			this.port = port;
		}

		/// <summary>
		/// Parses the stored text on every read and returns a new IPAddress each time; on a default
		/// RtpPort the text is null and Parse throws.
		/// </summary>
		public IPAddress Ip => IPAddress.Parse(this.ip);

		/// <summary>
		/// Port number.
		/// </summary>
		/// <value>Port number.</value>
		public int Port => this.port;

		#region System.IEquatable<T>
		public static bool operator ==(RtpPort left, RtpPort right) => left.Equals(right);
		public static bool operator !=(RtpPort left, RtpPort right) => !(left == right);

		/// <summary>
		/// Equality compares the stored strings, not IPAddress objects.
		/// </summary>
		public bool Equals(RtpPort other) => this.ip == other.ip && this.port == other.port;
		public override bool Equals(object obj) => obj is RtpPort && this.Equals((RtpPort)obj);
		public override int GetHashCode() => DefaultHashCodeBuilder.Hash(this.ip, this.port);
		#endregion
	}
}
