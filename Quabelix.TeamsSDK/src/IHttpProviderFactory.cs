/*
 * Creates Graph HTTP providers, such as the optional one that IGraphServiceClientFactory accepts.
 */
namespace Quabelix.TeamsSDK
{
    using Microsoft.Graph;

    public interface IHttpProviderFactory
    {
        IHttpProvider CreateHttpProvider();
    }
}
