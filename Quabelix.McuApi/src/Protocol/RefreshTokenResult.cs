namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Token refresh response; all three members are required, so deserialisation fails if any is
	/// absent.
	/// </summary>
	[DataContract]
	public sealed class RefreshTokenResult
	{
		public RefreshTokenResult(string token, int expires, string role)
		{
			Token = token;
			Expires = expires;
			Role = role;
		}

		/// <summary>
		/// Parameterless constructor for the serialiser only.
		/// </summary>
		private RefreshTokenResult()
		{
		}

		[DataMember(Name = "token", IsRequired = true)]
		public string Token { get; private set; }

		[DataMember(Name = "expires", IsRequired = true)]
		public int Expires { get; private set; }

		[DataMember(Name = "role", IsRequired = true)]
		public string Role { get; private set; }
	}
}
