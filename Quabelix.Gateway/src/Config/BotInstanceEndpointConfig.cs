using System;
using System.Net;

namespace Quabelix.Gateway.Config
{
    /// <summary>
    /// Endpoint settings for one bot instance; every constructor argument is required, and a null
    /// one throws ArgumentNullException.
    /// </summary>
    public sealed class BotInstanceEndpointConfig
    {
        private readonly string instancePublicIPAddress;

        public BotInstanceEndpointConfig(PortMapping appCallControlPorts, PortMapping mediaProcessorPorts, IPAddress instancePublicIPAddress, PortRange mediaPortRange)
        {
            this.AppCallControlPorts = appCallControlPorts ?? throw new ArgumentNullException(nameof(appCallControlPorts));
            this.MediaProcessorPorts = mediaProcessorPorts ?? throw new ArgumentNullException(nameof(mediaProcessorPorts));
            // The address is stored as text and parsed again on each read, so every caller gets a
            // separate IPAddress instance.
            this.instancePublicIPAddress = (instancePublicIPAddress?.ToString()) ?? throw new ArgumentNullException(nameof(instancePublicIPAddress));
            this.MediaPortRange = mediaPortRange ?? throw new ArgumentNullException(nameof(mediaPortRange));
        }

        public PortMapping AppCallControlPorts { get; }
        public PortMapping MediaProcessorPorts { get; }
        public IPAddress InstancePublicIPAddress => IPAddress.Parse(this.instancePublicIPAddress);
        public PortRange MediaPortRange { get; }
    }
}
