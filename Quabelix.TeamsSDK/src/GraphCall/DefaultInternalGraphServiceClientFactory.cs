/*
 * Builds Graph SDK clients from a base URL, an authentication provider and an HTTP provider,
 * passing all three straight to the library constructors. GraphServiceClientFactory reaches
 * CreateClient through the interface, so its internal constructor can take another implementation.
 */
using Microsoft.Graph;

namespace Quabelix.TeamsSDK.GraphCall
{
    internal class DefaultInternalGraphServiceClientFactory : IInternalGraphServiceClientFactory
    {
        public IGraphServiceClient CreateClient(
            string baseUrl,
            IAuthenticationProvider authenticationProvider,
            IHttpProvider httpProvider)
        {
            return new GraphServiceClient(
                baseUrl,
                authenticationProvider,
                httpProvider);
        }

        /// <summary>
        /// Takes the same inputs as CreateClient but returns the lighter BaseClient instead of a
        /// full GraphServiceClient.
        /// </summary>
        public IBaseClient CreateBaseClient(
            string baseUrl,
            IAuthenticationProvider authenticationProvider,
            IHttpProvider httpProvider)
        {
            return new BaseClient(baseUrl, authenticationProvider, httpProvider);
        }
    }
}
