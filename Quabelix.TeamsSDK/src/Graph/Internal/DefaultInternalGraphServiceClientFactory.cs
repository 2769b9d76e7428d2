/*
 * Creates a GraphServiceClient from the base URL, authentication provider and HTTP provider it is
 * given, all passed through unchanged.
 */
using Microsoft.Graph;

namespace Quabelix.TeamsSDK.Graph.Internal
{
	internal class DefaultInternalGraphServiceClientFactory : IInternalGraphServiceClientFactory
	{
		public IGraphServiceClient CreateClient(string baseUrl, IAuthenticationProvider authenticationProvider,
			IHttpProvider httpProvider)
		{
			return new GraphServiceClient(baseUrl, authenticationProvider, httpProvider);
		}
	}
}
