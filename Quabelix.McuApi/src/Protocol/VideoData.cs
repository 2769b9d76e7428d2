namespace Quabelix.McuApi.Protocol
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Linq;
	using System.Runtime.Serialization;

	using Util;

	using static Util.DefaultHashCodeBuilder;

	/// <summary>
	/// Video media description; Ssrcs is stored as given, with no copy.
	/// </summary>
	[DataContract]
	public sealed class VideoData : IEquatable<VideoData>
	{
		/// <summary>
		/// Ssrcs is IImmutableList here but exposed as IReadOnlyList.
		/// </summary>
		public VideoData(string address, int port, string crypto, IImmutableList<uint> ssrcs)
		{
			Address = address;
			Port = port;
			Crypto = crypto;
			Ssrcs = ssrcs;
		}

		private VideoData()
		{
		}

		[DataMember(Name = "address")]
		public string Address { get; private set; }

		[DataMember(Name = "port")]
		public int Port { get; private set; }

		[DataMember(Name = "crypto")]
		public string Crypto { get; private set; }

		[DataMember(Name = "ssrcs")]
		public IReadOnlyList<uint> Ssrcs { get; private set; }

		[DataMember(Name = "allow1080p")]
		public bool Allow1080p { get; private set; }

		public bool Is1080pAllowed() => Allow1080p;

		public static bool operator ==(VideoData left, VideoData right)
			=> (object) left == null
				? (object) right == null
				: left.Equals(right);

		public static bool operator !=(VideoData left, VideoData right)
			=> !(left == right);

		/// <summary>
		/// SSRC order is significant: {1, 2} and {2, 1} are not equal.
		/// </summary>
		public bool Equals(VideoData other)
		{
			if ((object) other == null)
			{
				return false;
			}

			if ((object) this == (object) other)
			{
				return true;
			}

			// Ssrcs is compared last and throws when it is null on either side.
			return Address == other.Address
				&& Port == other.Port
				&& Crypto == other.Crypto
				&& Allow1080p == other.Allow1080p
				&& Ssrcs.SequenceEqual(other.Ssrcs);
		}

		public override bool Equals(object obj) => Equals(obj as VideoData);

		/// <summary>
		/// Hashes the SSRCs in order, to match SequenceEqual in Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return Hash(Address, Port, Crypto, Allow1080p, Ssrcs.GetHashCodeForOrderedSequence());
		}
	}
}
