namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Token request response; every member is required when deserialised.
	/// </summary>
	[DataContract]
	public sealed class RequestTokenResult
	{
		public RequestTokenResult(
			string token,
			int expires,
			string role,
			string participantUuid,
			string displayName,
			VersionData version)
		{
			Token = token;
			Expires = expires;
			Role = role;
			ParticipantUuid = participantUuid;
			DisplayName = displayName;
			Version = version;
		}

		/// <summary>
		/// Parameterless constructor for the serialiser only.
		/// </summary>
		private RequestTokenResult()
		{
		}

		[DataMember(Name = "token", IsRequired = true)]
		public string Token { get; private set; }

		/// <summary>
		/// Expires is carried as an int exactly as the node sends it.
		/// </summary>
		[DataMember(Name = "expires", IsRequired = true)]
		public int Expires { get; private set; }

		[DataMember(Name = "role", IsRequired = true)]
		public string Role { get; private set; }

		[DataMember(Name = "participant_uuid", IsRequired = true)]
		public string ParticipantUuid { get; private set; }
		
		[DataMember(Name = "display_name", IsRequired = true)]
		public string DisplayName { get; private set; }

		[DataMember(Name = "version", IsRequired = true)]
		public VersionData Version { get; private set; }
	}
}
