namespace Quabelix.Gateway.Signalling.Mcu
{
	using System.Net.Http;

	/// <summary>
	/// Factory used for creating non-pooled (i.e. single use) instances of <see cref="IApiCallClient" />.
	/// </summary>
	public interface IApiCallClientFactory
	{
		/// <summary>
		/// Creates a new API call client.
		/// </summary>
		IApiCallClient Create(string nodeAddress, string callId, string conf, string token, HttpMessageHandler messageHandler);

		/// <summary>
		/// Releases an instance of the API call client that was created by this factory.
		/// </summary>
		void Release(IApiCallClient client);
	}
}
