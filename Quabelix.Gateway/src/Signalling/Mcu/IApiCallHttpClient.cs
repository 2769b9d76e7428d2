namespace Quabelix.Gateway.Signalling.Mcu
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// HTTP client used to send API requests.
	/// </summary>
	public interface IApiCallHttpClient
	{
		/// <summary>
		/// Sends an HTTP request for the given resource URI.
		/// </summary>
		/// <typeparam name="TResult">Type of the expected response body</typeparam>
		/// <returns>
		/// A 3-tuple indicating success status (bool), possible HTTP exception message when success is false (string), and
		/// response body of type TResult.
		/// </returns>
		Task<(bool success, string exceptionMessage, TResult result)> SendApiRequestAsync<TResult>(
			Uri resourceUri, string token, object request, CancellationToken cancellationToken);
	}
}
