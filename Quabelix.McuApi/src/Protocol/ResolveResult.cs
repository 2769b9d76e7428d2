namespace Quabelix.McuApi.Protocol
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Outcome of a short key lookup; Result is untyped and is serialised as whatever object it
	/// holds.
	/// </summary>
	[DataContract]
	public sealed class ResolveResult
	{
		public ResolveResult(bool succeeded, object result)
		{
			Succeeded = succeeded;
			Result = result;
		}

		private ResolveResult()
		{
		}

		/// <summary>
		/// Neither member is required, so a missing field deserialises to its default.
		/// </summary>
		[DataMember(Name = "succeeded")]
		public bool Succeeded { get; private set; }
		
		[DataMember(Name = "result")]
		public object Result { get; private set; }
	}
}
