using Microsoft.Graph;

namespace Quabelix.TeamsSDK.GraphCall
{
    /// <summary>
    /// Provides a way to create internal object of <see cref="ICallsGraphServiceClient"/>.
    /// </summary>
    public interface IInternalCallsGraphServiceClientFactory
    {
        /// <summary>
        /// Create a new internal instance of <see cref="ICallsGraphServiceClient"/>
        /// </summary>
        /// <param name="baseUrl">The base URL of the API.</param>
        /// <param name="authenticationProvider">An <see cref="IAuthenticationProvider"/> instance.</param>
        /// <param name="httpProvider"><see cref="IHttpProvider"/></param>
        /// <returns><see cref="CallsGraphServiceClient"/></returns>
        ICallsGraphServiceClient CreateClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider);
    }
}
