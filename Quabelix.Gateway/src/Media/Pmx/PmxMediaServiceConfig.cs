/*
 * Holds the settings for a media service: an install directory, a debug string and two IP
 * addresses. The constructor rejects null for each of its four arguments. The addresses are stored
 * as text and parsed back on every property read.
 */
using System;
using System.Net;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class PmxMediaServiceConfig
    {
        private readonly string localPublicIpAddress;
        private readonly string localListeningIpAddress;

        public PmxMediaServiceConfig(
            string quabelixMediaInstallDir, string gstDebug,
            IPAddress localPublicIpAddress, IPAddress localListeningIpAddress)
        {
            this.QuabelixMediaInstallDir = quabelixMediaInstallDir ?? throw new ArgumentNullException(nameof(quabelixMediaInstallDir));
            this.GstDebug             = gstDebug ?? throw new ArgumentNullException(nameof(gstDebug));
      
            // The null-conditional ToString yields null only when the address is null, so the
            // pattern fails and the ArgumentNullException is thrown.
            this.localPublicIpAddress = localPublicIpAddress?.ToString() is { } localPublicIpAddress2
                ? localPublicIpAddress2
                : throw new ArgumentNullException(nameof(localPublicIpAddress));
      
            this.localListeningIpAddress = localListeningIpAddress?.ToString() is { } localListeningIpAddress2
                ? localListeningIpAddress2
                : throw new ArgumentNullException(nameof(localListeningIpAddress));
        }

        public string QuabelixMediaInstallDir { get; }
        public string GstDebug { get; }
        /// <summary>
        /// IPAddress.Parse builds a new instance on each read, so two reads return equal but
        /// distinct objects.
        /// </summary>
        public IPAddress LocalPublicIpAddress { get => IPAddress.Parse(this.localPublicIpAddress); }
        public IPAddress LocalListeningIpAddress { get => IPAddress.Parse(this.localListeningIpAddress); }
    }
}
