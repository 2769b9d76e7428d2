namespace Quabelix.TeamsSDK.Graph.Internal
{
    using Microsoft.Graph;

    // This makes it possible to stub the creation of actual instances of IGraphServiceClient.
    public interface IInternalGraphServiceClientFactory
    {
        IGraphServiceClient CreateClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider);
    }
}
