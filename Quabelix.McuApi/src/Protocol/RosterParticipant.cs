namespace Quabelix.McuApi.Protocol
{
	using System;
	using System.Runtime.Serialization;

	using Util;

	/// <summary>
	/// One roster entry; equality covers all six fields, so any change in presenting or lobby state
	/// makes two entries unequal.
	/// </summary>
	[DataContract]
	public sealed class RosterParticipant : IEquatable<RosterParticipant>
	{
		/// <summary>
		/// This class has no parameterless constructor, unlike its sibling contracts.
		/// </summary>
		public RosterParticipant(string id, string alias, string displayName, CallType type, bool presenting, bool isInLobby)
		{
			Id = id;
			Alias = alias;
			DisplayName = displayName;
			Type = type;
			Presenting = presenting;
			IsInLobby = isInLobby;
		}

		[DataMember(Name = "id")]
		public string Id { get; private set; }
		
		[DataMember(Name = "alias")]
		public string Alias { get; private set; }
		
		/// <summary>
		/// The wire name is "display", not "display_name".
		/// </summary>
		[DataMember(Name = "display")]
		public string DisplayName { get; private set; }

		[DataMember(Name = "type")]
		public CallType Type { get; private set; }

		[DataMember(Name = "presenting")]
		public bool Presenting { get; private set; }
		
		[DataMember(Name = "is_in_lobby")]
		public bool IsInLobby { get; private set; }

		public static bool operator ==(RosterParticipant left, RosterParticipant right)
			=> (object) left == null
				? (object) right == null
				: left.Equals(right);

		public static bool operator !=(RosterParticipant left, RosterParticipant right)
			=> !(left == right);

		/// <summary>
		/// Strings are compared ordinally and case-sensitively.
		/// </summary>
		public bool Equals(RosterParticipant other)
		{
			if ((object) other == null)
			{
				return false;
			}

			if ((object) this == (object) other)
			{
				return true;
			}

			return Id == other.Id
				&& Alias == other.Alias
				&& DisplayName == other.DisplayName
				&& Type == other.Type
				&& Presenting == other.Presenting
				&& IsInLobby == other.IsInLobby;
		}

		public override bool Equals(object obj) => Equals(obj as RosterParticipant);

		/// <summary>
		/// Hashes the same six fields Equals compares, keeping hash and equality consistent.
		/// </summary>
		public override int GetHashCode()
		{
			return DefaultHashCodeBuilder.Init
				.Hash(Id)
				.Hash(Alias)
				.Hash(DisplayName)
				.Hash(Type)
				.Hash(Presenting)
				.Hash(IsInLobby);
		}
	}
}
