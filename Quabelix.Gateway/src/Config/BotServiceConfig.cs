using System;

namespace Quabelix.Gateway.Config
{
    public sealed class BotServiceConfig
    {
        /// <summary>
        /// Both values are required, but empty strings are accepted and not checked here.
        /// </summary>
        public BotServiceConfig(string serviceFqdn, string certificateThumbprint)
        {
            ServiceFqdn = serviceFqdn ?? throw new ArgumentNullException(nameof(serviceFqdn));
            CertificateThumbprint = certificateThumbprint ?? throw new ArgumentNullException(nameof(certificateThumbprint));
        }

        public string ServiceFqdn { get; }
        public string CertificateThumbprint { get; }
    }
}
