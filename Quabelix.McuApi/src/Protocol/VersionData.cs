namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Version data returned with a token; neither member is required.
	/// </summary>
	[DataContract]
	public sealed class VersionData
	{
		public VersionData(string pseudoVersion, string versionId)
		{
			PseudoVersion = pseudoVersion;
			VersionId = versionId;
		}

		private VersionData()
		{
		}

		[DataMember(Name = "pseudo_version")]
		public string PseudoVersion { get; private set; }

		[DataMember(Name = "version_id")]
		public string VersionId { get; private set; }
	}
}
