namespace Quabelix.Gateway.Signalling.Mcu
{
	using System.Net.Http;

	/// <summary>
	/// Factory used for creating instances of <see cref="IApiCallHttpClient"/>.
	/// </summary>
	public interface IApiCallHttpClientFactory
	{
		/// <summary>
		/// Creates an instance of <see cref="IApiCallHttpClient"/>.
		/// </summary>
		IApiCallHttpClient Create(HttpMessageHandler messageHandler);

		/// <summary>
		/// Releases an instance of <see cref="IApiCallHttpClient"/>.
		/// </summary>
		void Release(IApiCallHttpClient client);
	}
}
