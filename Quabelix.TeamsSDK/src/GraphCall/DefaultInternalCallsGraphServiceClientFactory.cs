/*
 * Default internal factory: it builds a concrete CallsGraphServiceClient from the base URL, auth
 * provider and HTTP provider, and adds nothing else.
 */
using Microsoft.Graph;

namespace Quabelix.TeamsSDK.GraphCall
{
    /// <inheritdoc/>
    internal class DefaultInternalCallsGraphServiceClientFactory : IInternalCallsGraphServiceClientFactory
    {
        /// <inheritdoc/>
        public ICallsGraphServiceClient CreateClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider)
        {
            return new CallsGraphServiceClient(baseUrl, authenticationProvider, httpProvider);
        }
    }
}
