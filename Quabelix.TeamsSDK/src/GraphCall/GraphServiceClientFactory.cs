/*
 * Assembles a Graph service client for calling. It converts a communications-library request
 * authentication provider into a Graph authentication provider for the tenant. It also wraps an
 * HTTP provider so every outgoing request gains scenario and request id headers. The HTTP provider
 * is the caller's, or a new one from the injected factory when none is given. The internal client
 * factory does the actual client construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;

namespace Quabelix.TeamsSDK.GraphCall
{
    public class GraphServiceClientFactory : IGraphServiceClientFactory
    {
        private readonly IInternalGraphServiceClientFactory internalGraphServiceClientFactory;
        private readonly IHttpProviderFactory httpProviderFactory;
        
        /// <summary>
        /// The parameterless path uses the default HTTP provider factory and the default internal
        /// client factory.
        /// </summary>
        public GraphServiceClientFactory()
            : this(new DefaultHttpProviderFactory())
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
        }

        [SuppressMessage("Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "Dispose ownership is transferred")]
        public IGraphServiceClient CreateGraphServiceClient(
            string baseUrl,
            string tenantId,
            Guid msScenarioId,
            IRequestAuthenticationProvider requestAuthenticationProvider,
            IHttpProvider httpProvider = null)
        {
            var authenticationProvider = GetAuthenticationProvider(tenantId, requestAuthenticationProvider);

            var wrappingHttpProvider = GetWrappingHttpProvider(msScenarioId, httpProvider);

            return internalGraphServiceClientFactory.CreateClient(baseUrl, authenticationProvider, wrappingHttpProvider);
        }

        private static IAuthenticationProvider GetAuthenticationProvider(
            string tenantId,
            IRequestAuthenticationProvider requestAuthenticationProvider)
        {
            var authenticationProvider = AuthenticationProviderHelpers
                .GetGraphAuthProviderFromGraphCommsAuthProvider(requestAuthenticationProvider, tenantId);

            return authenticationProvider;
        }

        private IHttpProvider GetWrappingHttpProvider(
            Guid msScenarioId,
            IHttpProvider httpProvider)
        {
            // The factory is used only when httpProvider is null, so a caller-supplied provider is
            // wrapped as it is.
            var wrappingHttpProvider = new HttpProviderWrapper(
                httpProvider ?? httpProviderFactory.CreateHttpProvider(),
                request =>
                {
                    // This runs inside the wrapper's SendAsync, so the same scenario id goes on
                    // every request this client sends.
                    request.Headers.Add("Scenario-Id",
                        msScenarioId.ToString());
                    // A new Guid is made on each send, so each request gets its own id; for
                    // example, two sends carry two different Client-Request-Id values.
                    request.Headers.Add("Client-Request-Id",
                        Guid.NewGuid().ToString());
                });
            return wrappingHttpProvider;
        }
    }
}
