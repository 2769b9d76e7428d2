/*
 * Builds a chain for a certificate under a given policy, returning success, the chain statuses and
 * the chain elements together.
 */
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Web.Util.Authentication
{
    public interface IChainBuilder
    {
        (
            bool SslChainSuccess,
            X509ChainStatus[] ChainStatus,
            X509ChainElementCollection ChainElements
        ) Build(X509Certificate2 certificate, X509ChainPolicy chainPolicy);
    }
}
