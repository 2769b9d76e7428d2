using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;
using System;

namespace Quabelix.TeamsSDK.GraphCall
{
    /// <summary>
    /// Provides a way to create <see cref="ICallsGraphServiceClient"/>.
    /// </summary>
    public interface ICallsGraphServiceClientFactory
    {
        /// <summary>
        /// Create a new instance of <see cref="ICallsGraphServiceClient"/>
        /// </summary>
        /// <param name="baseUrl">The base URL of the API.</param>
        /// <param name="tenantId">The Azure AD tenant ID that the bot will join calls and meetings within.</param>
        /// <param name="msScenarioId">An identifier used to correlate support escalations.</param>
        /// <param name="requestAuthenticationProvider">An <see cref="IRequestAuthenticationProvider"/> instance.</param>
        /// <param name="httpProvider">An optional <see cref="IHttpProvider"/> instance.</param>
        /// <returns></returns>
        ICallsGraphServiceClient CreateClient(string baseUrl, string tenantId, Guid msScenarioId, IRequestAuthenticationProvider requestAuthenticationProvider, IHttpProvider httpProvider = default);
    }
}
