/*
 * Hands out a fresh Microsoft Graph HttpProvider each time one is requested.
 */
using Microsoft.Graph;

namespace Quabelix.TeamsSDK
{
    public class DefaultHttpProviderFactory : IHttpProviderFactory
    {
        public IHttpProvider CreateHttpProvider()
        {
            return new HttpProvider();
        }
    }
}
