namespace Quabelix.McuApi.Protocol
{
	using System;
	using System.Runtime.Serialization;

	/// <summary>
	/// Token request body carrying only the local media description.
	/// </summary>
	[DataContract]
	public sealed class RequestTokenRequest : IEquatable<RequestTokenRequest>
	{
		public RequestTokenRequest(MediaData media)
		{
			Media = media;
		}

		private RequestTokenRequest()
		{
		}

		[DataMember(Name = "media")]
		public MediaData Media { get; private set; }

		public static bool operator ==(RequestTokenRequest left, RequestTokenRequest right)
			=> (object) left == null
				? (object) right == null
				: left.Equals(right);

		public static bool operator !=(RequestTokenRequest left, RequestTokenRequest right)
			=> !(left == right);

		public bool Equals(RequestTokenRequest other)
		{
			if ((object) other == null)
			{
				return false;
			}

			if ((object) this == (object) other)
			{
				return true;
			}

			// Compares media with MediaData's == operator, so equality depends on how MediaData
			// defines it.
			return Media == other.Media;
		}

		public override bool Equals(object obj) => Equals(obj as RequestTokenRequest);

		/// <summary>
		/// Throws NullReferenceException when Media is null.
		/// </summary>
		public override int GetHashCode() => Media.GetHashCode();
	}
}
