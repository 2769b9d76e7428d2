namespace Quabelix.Gateway.Signalling.Mcu
{
	using Quabelix.Util.WebApi.Authentication;

	/// <summary>
	/// Factory pattern used to create new instances of <see cref="IApiCall" />.
	/// </summary>
	public interface IApiCallFactory
	{
		/// <summary>
		/// Creates a new API call.
		/// </summary>
		/// <param name="nodeAddress">address of the node server</param>
		/// <param name="callId">call ID</param>
		/// <param name="conf">conference alias used to place the call</param>
		/// <param name="token">authentication token to use for the API request</param>
		/// <param name="validator">certificate validator capable of verifying certificates using mTLS</param>
		IInternalApiCall Create(
			string nodeAddress,
			string callId,
			string conf,
			string token,
			ICertificateValidator validator);

		/// <summary>
		/// Releases an instance of the API call that was created by this factory.
		/// </summary>
		void Release(IInternalApiCall apiCall);
	}
}
