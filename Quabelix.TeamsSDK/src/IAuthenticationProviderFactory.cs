/*
 * Makes the request authentication provider that signs the app's outbound requests and checks
 * inbound ones, from the app's identity.
 */
using JetBrains.Annotations;
using Microsoft.Graph.Communications.Client.Authentication;

namespace Quabelix.TeamsSDK
{
    public interface IAuthenticationProviderFactory
    {
        IRequestAuthenticationProvider Create([NotNull] AppAuthenticationConfig appAuthConfig);
    }
}
