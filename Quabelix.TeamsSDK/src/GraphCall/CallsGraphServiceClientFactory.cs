/*
 * Builds Graph calling clients whose requests carry correlation headers. CreateClient turns the
 * communications request auth provider into a Graph auth provider for the given tenant. It wraps
 * the chosen HTTP provider with a callback that adds a scenario id and a fresh request id, then
 * passes both to the internal client factory. The public constructors chain down to the internal
 * one and supply default HTTP provider and client factories, while the internal constructor
 * accepts substitutes for both.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;
using System;
using System.Net.Http;

namespace Quabelix.TeamsSDK.GraphCall
{
    /// <inheritdoc/>
    public class CallsGraphServiceClientFactory : ICallsGraphServiceClientFactory
    {
        private readonly IInternalCallsGraphServiceClientFactory internalCallsGraphServiceClientFactory;

        private readonly IHttpProviderFactory httpProviderFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="CallsGraphServiceClientFactory"/> class.
        /// </summary>
        public CallsGraphServiceClientFactory() : this(new DefaultHttpProviderFactory())
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CallsGraphServiceClientFactory"/> class.
        /// </summary>
        /// <param name="httpProviderFactory"><see cref="IHttpProviderFactory"/></param>
        public CallsGraphServiceClientFactory(IHttpProviderFactory httpProviderFactory) : this(new DefaultInternalCallsGraphServiceClientFactory(), httpProviderFactory)
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="CallsGraphServiceClientFactory"/> class.
        /// </summary>
        /// <param name="internalCallsGraphServiceClientFactory"><see cref="IInternalCallsGraphServiceClientFactory"/></param>
        /// <param name="httpProviderFactory"><see cref="IHttpProviderFactory"/></param>
        internal CallsGraphServiceClientFactory(
            IInternalCallsGraphServiceClientFactory internalCallsGraphServiceClientFactory,
            IHttpProviderFactory httpProviderFactory)
        {
            // Unlike the HTTP provider factory, this argument is not null-checked.
            this.internalCallsGraphServiceClientFactory = internalCallsGraphServiceClientFactory;
            this.httpProviderFactory = httpProviderFactory ?? throw new ArgumentNullException(nameof(httpProviderFactory));
        }

        /// <inheritdoc/>
        public ICallsGraphServiceClient CreateClient(string baseUrl, string tenantId, Guid msScenarioId, IRequestAuthenticationProvider requestAuthenticationProvider, IHttpProvider httpProvider = default)
        {
            IAuthenticationProvider internalAuthenticationProvider = AuthenticationProviderHelpers.GetGraphAuthProviderFromGraphCommsAuthProvider(requestAuthenticationProvider, tenantId);
            // An explicitly passed provider takes priority. The factory creates a provider only
            // when none is given.
            IHttpProvider internalHttpProvider = new HttpProviderWrapper(
                httpProvider ?? httpProviderFactory.CreateHttpProvider(),
                request =>
                {
                    // The scenario id is captured once per CreateClient call, so every request
                    // made through this client carries the same value.
                    request.Headers.Add("scenario-id", msScenarioId.ToString());
                    // NewGuid is evaluated each time the callback runs, so each request gets its
                    // own client-request-id while sharing the scenario-id.
                    request.Headers.Add("client-request-id", Guid.NewGuid().ToString());
                });

            return internalCallsGraphServiceClientFactory.CreateClient(
                baseUrl, internalAuthenticationProvider, internalHttpProvider);
        }
    }
}
