using Microsoft.Graph;

namespace Quabelix.TeamsSDK.Graph
{
    /// <summary>
    /// Default implementation of <see cref="IHttpProviderFactory"/> for Graph API consumption.
    /// </summary>
    /// <seealso cref="IHttpProviderFactory" />
    public class DefaultHttpProviderFactory : IHttpProviderFactory
    {
        /// <inheritdoc/>
        public IHttpProvider CreateHttpProvider() => new HttpProvider();
    }
}
