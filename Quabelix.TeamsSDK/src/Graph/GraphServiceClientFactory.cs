/*
 * Creates Graph service clients whose requests carry a scenario ID and a fresh client request ID.
 * Each client gets a Graph authentication provider converted from the communications request
 * authenticator for the given tenant. It also gets an HTTP provider wrapped in
 * HttpProviderWrapper, which adds the headers before every send. When no provider is passed, one
 * lazily created default provider is shared.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;
using Quabelix.TeamsSDK.Graph.Internal;
using System;

namespace Quabelix.TeamsSDK.Graph
{
	public class GraphServiceClientFactory : IGraphServiceClientFactory
	{
		private readonly IInternalGraphServiceClientFactory internalGraphServiceClientFactory;
		private readonly IHttpProviderFactory httpProviderFactory;
		// One provider, created on first use, serves every client: each holds an HTTP client, and the clients aren't disposed.
		private readonly Lazy<IHttpProvider> defaultHttpProvider;

		public GraphServiceClientFactory() : this(new DefaultHttpProviderFactory())
		{
		}

		public GraphServiceClientFactory(IHttpProviderFactory httpProviderFactory)
			: this(new DefaultInternalGraphServiceClientFactory(), httpProviderFactory)
		{
		}

		internal GraphServiceClientFactory(
			IInternalGraphServiceClientFactory internalGraphServiceClientFactory,
			IHttpProviderFactory httpProviderFactory)
		{
			this.internalGraphServiceClientFactory = internalGraphServiceClientFactory;
			this.httpProviderFactory = httpProviderFactory ?? throw new ArgumentNullException(nameof(httpProviderFactory));
			// Lazy's default mode is thread-safe, so concurrent first calls still create a single
			// provider.
			defaultHttpProvider = new Lazy<IHttpProvider>(this.httpProviderFactory.CreateHttpProvider);
		}

		public IGraphServiceClient CreateGraphServiceClient(
			Uri baseUrl,
			string tenantId,
			Guid msScenarioId,
			IRequestAuthenticationProvider requestAuthenticationProvider,
			IHttpProvider httpProvider = null)
		{
			IAuthenticationProvider authProvider = GetAuthenticationProvider(tenantId, requestAuthenticationProvider);
			IHttpProvider wrappedHttpProvider = GetWrappingHttpProvider(msScenarioId, httpProvider);

			// baseUrl is required, because a null value throws here on ToString().
			return internalGraphServiceClientFactory.CreateClient(baseUrl.ToString(), authProvider, wrappedHttpProvider);
		}

		private static IAuthenticationProvider GetAuthenticationProvider(string tenantId, IRequestAuthenticationProvider requestAuthenticationProvider)
		{
			IAuthenticationProvider authProvider =
				AuthenticationProviderHelpers.GetGraphAuthProviderFromGraphCommsAuthProvider(requestAuthenticationProvider,
					tenantId
				);
			return authProvider;
		}

		private IHttpProvider GetWrappingHttpProvider(Guid msScenarioId, IHttpProvider httpProvider)
		{
			// A caller-supplied httpProvider takes precedence over the shared default, and either
			// one is wrapped, so the headers are always added.
			IHttpProvider wrappedHttpProvider = new HttpProviderWrapper(httpProvider ?? defaultHttpProvider.Value,
				request =>
				{
					// The hook runs on every send, so each request gets a new Client-Request-Id
					// while Scenario-Id stays the value given when the client was created.
					request.Headers.Add("Scenario-Id", msScenarioId.ToString());
					request.Headers.Add("Client-Request-Id", Guid.NewGuid().ToString());
				});
			return wrappedHttpProvider;
		}
	}
}
