namespace Quabelix.TeamsSDK.GraphCall
{
    using System;
    using Microsoft.Graph;
    using Microsoft.Graph.Communications.Client.Authentication;

    public interface IGraphServiceClientFactory
    {
        IGraphServiceClient CreateGraphServiceClient(
            string baseUrl,
            string tenantId,
            Guid msScenarioId,
            IRequestAuthenticationProvider requestAuthenticationProvider,
            IHttpProvider httpProvider = null);
    }
}
