/*
 * Creates a Graph service client for a base URL, tenant and scenario id, with requests
 * authenticated through the given provider; the HTTP provider is optional and defaults to null.
 */
namespace Quabelix.TeamsSDK.Graph
{
    using System;
    using Microsoft.Graph;
    using Microsoft.Graph.Communications.Client.Authentication;

    public interface IGraphServiceClientFactory
    {
        IGraphServiceClient CreateGraphServiceClient(
            Uri baseUrl,
            string tenantId,
            Guid msScenarioId,
            IRequestAuthenticationProvider requestAuthenticationProvider,
            IHttpProvider httpProvider = null);
    }
}
