namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	using Newtonsoft.Json;
	using Newtonsoft.Json.Converters;

	/// <summary>
	/// The enum is written to JSON as a name, not a number.
	/// </summary>
	[DataContract]
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CallType
	{
		/// <summary>
		/// EnumMember sets the DataContract name; StringEnumConverter also reads EnumMember values,
		/// so Audio is sent as "audio".
		/// </summary>
		[EnumMember(Value = "audio")]
		Audio,

		[EnumMember(Value = "video")]
		Video
	}
}
