namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Maps a roster participant ID to a numeric tag.
	/// </summary>
	[DataContract]
	public sealed class RosterParticipantTagMapping
	{
		/// <summary>
		/// The tag is unsigned, so it ranges from 0 to 4294967295.
		/// </summary>
		public RosterParticipantTagMapping(string id, uint tag)
		{
			Id = id;
			Tag = tag;
		}

		private RosterParticipantTagMapping()
		{
		}

		[DataMember(Name = "id")]
		public string Id { get; private set; }

		[DataMember(Name = "tag")]
		public uint Tag { get; private set; }
	}
}
