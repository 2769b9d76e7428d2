/*
 * Holds fixed settings for MCU connections: the FQDN list, certificate-check flags, local
 * addresses, HTTPS port and certificate thumbprint, all set at construction and never changed.
 */
using System.Collections.Immutable;
using System.Net;

namespace Quabelix.Gateway.Config
{
    public sealed class McuConfig
    {
        /// <summary>
        /// The two addresses are kept as strings and parsed again on every property read, so each
        /// caller receives its own IPAddress object.
        /// </summary>
        private readonly string localPublicIpAddress;
        private readonly string localListeningIpAddress;

        public McuConfig(
            IImmutableList<string> mcuFqdns,
            bool enableCertAuth,
            bool verifyCertUsage,
            bool checkCertificateRevocation,
            IPAddress localPublicIpAddress,
            IPAddress localListeningIpAddress,
            int localHttpsPort,
            string certificateThumbprint)
        {
            McuFqdns = mcuFqdns;
            EnableCertAuth = enableCertAuth;
            VerifyCertUsage = verifyCertUsage;
            CheckCertificateRevocation = checkCertificateRevocation;
            
            // Both addresses are required and throw ArgumentNullException when null; the list,
            // flags, port and thumbprint are stored as given, without checks.
            this.localPublicIpAddress = localPublicIpAddress?.ToString() ?? throw new System.ArgumentNullException(nameof(localPublicIpAddress));
            this.localListeningIpAddress = localListeningIpAddress?.ToString() ?? throw new System.ArgumentNullException(nameof(localListeningIpAddress));
            LocalHttpsPort = localHttpsPort;
            CertificateThumbprint = certificateThumbprint;
        }


        public IImmutableList<string> McuFqdns { get; }

        public bool EnableCertAuth { get; }

        public bool VerifyCertUsage { get; }

        public bool CheckCertificateRevocation { get; }

        public IPAddress LocalPublicIpAddress => IPAddress.Parse(localPublicIpAddress);

        public IPAddress LocalListeningIpAddress => IPAddress.Parse(localListeningIpAddress);

        public int LocalHttpsPort { get; }

        public string CertificateThumbprint { get; }
    }
}
