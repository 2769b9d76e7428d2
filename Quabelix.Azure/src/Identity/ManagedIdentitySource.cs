using Azure.Core;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    /// <summary>
    /// A place a managed identity's access tokens are fetched from.
    /// </summary>
    internal abstract class ManagedIdentitySource
    {
        public abstract ValueTask<AccessToken> AuthenticateAsync(bool isAsync, TokenRequestContext requestContext, CancellationToken cancellationToken);
    }
}
