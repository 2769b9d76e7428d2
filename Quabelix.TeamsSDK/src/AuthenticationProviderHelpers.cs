/*
 * Adapts a communications request authentication provider to the Graph client's
 * IAuthenticationProvider, so every Graph request is signed through
 * AuthenticateOutboundRequestAsync with the tenant ID captured at creation; with
 * AuthenticationProvider, a null tenant uses the common authority.
 */
using System.Net.Http.Headers;
using JetBrains.Annotations;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;

namespace Quabelix.TeamsSDK
{
    public static class AuthenticationProviderHelpers
    {
        public static IAuthenticationProvider GetGraphAuthProviderFromGraphCommsAuthProvider(
            IRequestAuthenticationProvider requestAuthenticationProvider, [CanBeNull] string tenantId)
        {
            return new DelegateAuthenticationProvider(new AuthenticateRequestAsyncDelegate(
                request => requestAuthenticationProvider.AuthenticateOutboundRequestAsync(request, tenantId)));
        }
    }
}
