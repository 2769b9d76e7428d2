/*
 * Decorates an IHttpProvider so that a caller-supplied hook can modify each outgoing request
 * before it is sent. Serializer, timeout and disposal all go to the wrapped provider.
 */
using Microsoft.Graph;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.TeamsSDK.Graph.Internal
{
	public sealed class HttpProviderWrapper : IHttpProvider, IDisposable
	{
		private readonly IHttpProvider wrappedHttpProvider;
		private readonly Action<HttpRequestMessage> requestHook;

		public HttpProviderWrapper(IHttpProvider wrappedHttpProvider, Action<HttpRequestMessage> requestHook)
		{
			this.wrappedHttpProvider = wrappedHttpProvider ?? throw new ArgumentNullException(nameof(wrappedHttpProvider));
			this.requestHook = requestHook ?? throw new ArgumentNullException(nameof(requestHook));
		}

		public ISerializer Serializer => wrappedHttpProvider.Serializer;

		public TimeSpan OverallTimeout
		{
			get => wrappedHttpProvider.OverallTimeout;
			set => wrappedHttpProvider.OverallTimeout = value;
		}

		/// <summary>
		/// Disposing the wrapper also disposes the wrapped provider, including a shared default one
		/// passed in.
		/// </summary>
		public void Dispose()
		{
			wrappedHttpProvider.Dispose();
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
		{
			// Uses the defaults of reading the full content and no cancellation, so the hook still
			// runs through the other overload.
			return SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
		}

		public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
		{
			// The hook runs synchronously before sending, so if it throws, the request is not
			// sent.
			requestHook(request);

			return wrappedHttpProvider.SendAsync(request, completionOption, cancellationToken);
		}
	}
}
