/*
 * Builds an internal call client, one that is also disposable and processes notifications, from a
 * client configuration and an authentication provider.
 */
namespace Quabelix.TeamsSDK.Graph.Call
{
    using Microsoft.Graph.Communications.Client.Authentication;

    public interface IGraphCallClientFactory
    {
        IInternalGraphCallClient Create(
            GraphCallClientConfig config,
            IRequestAuthenticationProvider authenticationProvider);
    }
}
