namespace Quabelix.TeamsSDK.GraphCall
{
    using Microsoft.Graph.Communications.Client.Authentication;

    public interface IGraphCallClientFactory
    {
        IInternalGraphCallClient Create(
            GraphCallClientConfig config,
            IRequestAuthenticationProvider authenticationProvider);

        void Release(IInternalGraphCallClient graphCallClient);
    }
}
