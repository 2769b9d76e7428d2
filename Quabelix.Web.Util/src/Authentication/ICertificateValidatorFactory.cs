/*
 * Creates validators from the same inputs as the CertificateValidator constructor; Release takes
 * back a validator that Create produced.
 */
using Quabelix.Security.Cryptography.X509Certificates;

namespace Quabelix.Web.Util.Authentication
{
    public interface ICertificateValidatorFactory
    {
        ICertificateValidator Create(
            CertAuthConfig authConfig,
            IX509ChainEngine certificateChainEngine,
            bool verifyClientCerts);

        void Release(ICertificateValidator certificateValidator);
    }
}
