using Microsoft.Graph.Communications.Client.Authentication;
using System;

namespace Quabelix.TeamsSDK.Graph
{
    /// <summary>
    /// Makes Graph API clients for a service base URL, signing their requests with the given provider.
    /// </summary>
    public interface IGraphClientFactory
    {
        IGraphClient Create(Uri baseUrl, IRequestAuthenticationProvider authenticationProvider);
    }
}
