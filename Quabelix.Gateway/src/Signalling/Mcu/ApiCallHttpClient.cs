using Newtonsoft.Json;
using Quabelix.Gateway.Signalling.Mcu.Protocol;
using Quabelix.Logging;
using Quabelix.Util;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.Mcu
{
	public sealed class ApiCallHttpClient : ThreadSafeDisposable, IApiCallHttpClient
	{
		private ILogger Logger { get; } = NullLogger.Instance;

		private readonly HttpClient httpClient;

		public ApiCallHttpClient(HttpMessageHandler messageHandler, ILogger logger)
		{
			Logger = logger;
			// The HttpClient takes ownership of the handler and disposes it with itself.
			httpClient = new HttpClient(messageHandler, true);
		}
		// <inheritdoc />
		public async Task<(bool Success, string RawResponse, TResult Result)> SendApiRequestAsync<TResult>(
			Uri resourceUri,
			string callToken,
			object request,
			CancellationToken cancellationToken)
		{
			// Throws rather than returning a failure, so callers must not send after the token is
			// released or after a failed token request.
			if (string.IsNullOrEmpty(callToken))
			{
				throw new InvalidOperationException("No call token");
			}

			var requestMessage = new HttpRequestMessage(HttpMethod.Post, resourceUri);

			// The call API takes the token in a custom "token" header, not Authorization.
			requestMessage.Headers.Add("token", callToken);

			if (request != null)
			{
				string data = JsonConvert.SerializeObject(request);
				requestMessage.Content = new StringContent(data, Encoding.UTF8, "application/json");
			}

			string responseString;

			try
			{
				using (var response = await httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false))
				{
					responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
					{
						// A non-success HTTP status reports failure with the body kept for
						// logging; only a 2xx body is parsed.
						return (false, responseString, default);
					}
				}
			}
			catch (HttpRequestException ex)
			{
				Logger
					.Error()
					.Message("Caught exception while sending request")
					.Exception(ex)
					.Write();

				// Only transport errors become a failure result; cancellation and JSON errors
				// still propagate to the caller.
				return (false, default, default);
			}

			var result = JsonConvert.DeserializeObject<ApiResponse<TResult>>(responseString);

			// A 2xx reply can still report failure in its status field; its partial result is
			// returned with the failure.
			if (result.Status != "success")
			{
				return (false, responseString, result.Result);
			}

			return (true, responseString, result.Result);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				httpClient.Dispose();
			}
		}
	}
}
