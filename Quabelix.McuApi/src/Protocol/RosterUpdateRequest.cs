namespace Quabelix.McuApi.Protocol
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Wraps a roster update under the "roster" key for sending to a node.
	/// </summary>
	[DataContract]
	public sealed class RosterUpdateRequest : IEquatable<RosterUpdateRequest>
	{
		public RosterUpdateRequest(RosterUpdate rosterUpdate)
		{
			RosterUpdate = rosterUpdate;
		}

		private RosterUpdateRequest()
		{
		}

		[DataMember(Name = "roster")]
		public RosterUpdate RosterUpdate { get; private set; }

		public static bool operator ==(RosterUpdateRequest left, RosterUpdateRequest right)
			=> (object) left == null
				? (object) right == null
				: left.Equals(right);

		public static bool operator !=(RosterUpdateRequest left, RosterUpdateRequest right)
			=> !(left == right);

		public bool Equals(RosterUpdateRequest other)
		{
			if ((object) other == null)
			{
				return false;
			}

			if ((object) this == (object) other)
			{
				return true;
			}

			// Uses RosterUpdate's == operator, so this is value equality on the lists.
			return RosterUpdate == other.RosterUpdate;
		}

		public override bool Equals(object obj) => Equals(obj as RosterUpdateRequest);

		/// <summary>
		/// Throws NullReferenceException when RosterUpdate is null.
		/// </summary>
		public override int GetHashCode() => RosterUpdate.GetHashCode();
	}
}
