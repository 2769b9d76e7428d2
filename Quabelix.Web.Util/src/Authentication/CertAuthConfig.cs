/*
 * Holds the immutable settings that CertificateValidator reads on every call: whether validation
 * runs at all, which host names a certificate may match, and whether key usage and revocation are
 * checked.
 */
using System.Collections.Immutable;

namespace Quabelix.Web.Util.Authentication
{
    /// <summary>
    /// This class is a container class for certificate validation configuration
    /// settings.
    /// </summary>
    public sealed class CertAuthConfig
    {
        /// <summary>
        /// Values are stored as given, with no checks. An empty FQDNs list means no certificate can
        /// pass the identity step, and with EnableCertAuth false every certificate is accepted.
        /// </summary>
        public CertAuthConfig(
            IImmutableList<string> fqdns,
            bool enableCertAuth,
            bool verifyCertUsage,
            bool checkCertificateRevocation)
        {
            FQDNs = fqdns;
            EnableCertAuth = enableCertAuth;
            VerifyCertUsage = verifyCertUsage;
            CheckCertificateRevocation = checkCertificateRevocation;
        }

        /// <summary>
        /// This property contains the configured FQDN values for certificates.
        /// </summary>
        public IImmutableList<string> FQDNs { get; }

        /// <summary>
        /// This property indicates if cert auth is enabled.
        /// </summary>
        public bool EnableCertAuth { get; }

        /// <summary>
        /// This property indicates whether to verify the certificate usage.
        /// </summary>
        public bool VerifyCertUsage { get; }

        /// <summary>
        /// This property indicates whether to enable certificate revocation checking.
        /// </summary>
        public bool CheckCertificateRevocation { get; }
    }
}
