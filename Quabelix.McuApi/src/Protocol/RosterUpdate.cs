namespace Quabelix.McuApi.Protocol
{
	using System;
	using System.Collections.Immutable;
	using System.Linq;
	using System.Runtime.Serialization;

	using Util;

	using static Util.DefaultHashCodeBuilder;

	/// <summary>
	/// Participant changes split into added, deleted and updated lists.
	/// </summary>
	[DataContract]
	public sealed class RosterUpdate : IEquatable<RosterUpdate>
	{
		/// <summary>
		/// Built by the gateway's roster diff.
		/// </summary>
		public RosterUpdate(
			IImmutableList<RosterParticipant> addedParticipants, 
			IImmutableList<RosterParticipant> removedParticipants,
			IImmutableList<RosterParticipant> updatedParticipants)
		{
			AddedParticipants = addedParticipants;
			RemovedParticipants = removedParticipants;
			UpdatedParticipants = updatedParticipants;
		}

		private RosterUpdate()
		{
		}

		/// <summary>
		/// Lists are never null-checked; IsNoOp, Equals and GetHashCode throw if any list is null.
		/// </summary>
		[DataMember(Name = "add")]
		public IImmutableList<RosterParticipant> AddedParticipants { get; private set; }

		[DataMember(Name = "delete")]
		public IImmutableList<RosterParticipant> RemovedParticipants { get; private set; }

		[DataMember(Name = "update")]
		public IImmutableList<RosterParticipant> UpdatedParticipants { get; private set; }

		/// <summary>
		/// True only when all three lists are empty.
		/// </summary>
		public bool IsNoOp => 
			AddedParticipants.Count == 0 && RemovedParticipants.Count == 0 && UpdatedParticipants.Count == 0;

		public static bool operator ==(RosterUpdate left, RosterUpdate right)
			=> (object) left == null
				? (object) right == null
				: left.Equals(right);

		public static bool operator !=(RosterUpdate left, RosterUpdate right)
			=> !(left == right);

		/// <summary>
		/// Order matters: the same participants in a different order make updates unequal.
		/// </summary>
		public bool Equals(RosterUpdate other)
		{
			if ((object) other == null)
			{
				return false;
			}

			if ((object) this == (object) other)
			{
				return true;
			}

			return AddedParticipants.SequenceEqual(other.AddedParticipants)
				&& RemovedParticipants.SequenceEqual(other.RemovedParticipants)
				&& UpdatedParticipants.SequenceEqual(other.UpdatedParticipants);
		}

		public override bool Equals(object obj) => Equals(obj as RosterUpdate);

		/// <summary>
		/// Uses ordered-sequence hashes to match the order-sensitive SequenceEqual in Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return Hash(
				AddedParticipants.GetHashCodeForOrderedSequence(),
				RemovedParticipants.GetHashCodeForOrderedSequence(),
				UpdatedParticipants.GetHashCodeForOrderedSequence());
		}
	}
}
