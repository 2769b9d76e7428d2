/*
 * Holds validated settings for starting the media engine: app ID, service FQDN, certificate
 * thumbprint, processor ports, public IP and media port bounds, which MediaPlatform copies into
 * the engine's settings.
 */
using System;
using System.Net;
using JetBrains.Annotations;

namespace Quabelix.TeamsSDK.Media
{
    public sealed class MediaPlatformConfig
    {
        private readonly string mediaPublicIpAddress;

        public MediaPlatformConfig(
            Guid appId,
            [NotNull] string serviceFqdn,
            [NotNull] string certificateThumbprint,
            int mediaProcessorPublicPort,
            int mediaProcessorInternalPort,
            IPAddress mediaPublicIpAddress,
            int mediaPortMin,
            int mediaPortMax)
        {
            if (appId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(appId));
            }

            this.AppId = appId;

            // Null and empty strings are both rejected for the FQDN and the thumbprint; the port
            // values are stored without range checks.
            if (string.IsNullOrEmpty(serviceFqdn))
            {
                throw new ArgumentNullException(nameof(serviceFqdn));
            }

            this.ServiceFqdn = serviceFqdn;

            if (string.IsNullOrEmpty(certificateThumbprint))
            {
                throw new ArgumentNullException(nameof(certificateThumbprint));
            }

            this.CertificateThumbprint = certificateThumbprint;
            this.MediaProcessorPublicPort = mediaProcessorPublicPort;
            this.MediaProcessorInternalPort = mediaProcessorInternalPort;

            // The address is stored as text, so a null address is rejected here and each
            // MediaPublicIpAddress read parses a new IPAddress from it.
            this.mediaPublicIpAddress = mediaPublicIpAddress?.ToString() ?? throw new ArgumentNullException(nameof(mediaPublicIpAddress));

            this.MediaPortMin = mediaPortMin;
            this.MediaPortMax = mediaPortMax;
        }

        public Guid AppId { get; }

        public string ServiceFqdn { get; }

        public string CertificateThumbprint { get; }

        public int MediaProcessorPublicPort { get; }

        public int MediaProcessorInternalPort { get; }

        public IPAddress MediaPublicIpAddress => IPAddress.Parse(this.mediaPublicIpAddress);

        /// <summary>
        /// MediaPlatform casts this value and MediaPortMax to uint to form the media port range.
        /// </summary>
        public int MediaPortMin { get; }

        public int MediaPortMax { get; }
    }
}
