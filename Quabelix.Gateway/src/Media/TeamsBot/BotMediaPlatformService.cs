namespace Quabelix.Gateway.Media.TeamsBot
{
    using Quabelix.Gateway.Service;
    using Quabelix.Logging;
    using Quabelix.TeamsSDK.Media;
    using Quabelix.Gateway.Config;

    /// <summary>
    /// Service that owns the media platform between Start and Stop.
    /// </summary>
    public class BotMediaPlatformService : AbstractService, IBotMediaPlatformService
    {
        private readonly IMediaPlatformFactory mediaPlatformFactory;
        private readonly MediaPlatformConfig mediaPlatformConfig;
        private IDisposableMediaPlatform mediaPlatform;

        public BotMediaPlatformService(
            IMediaPlatformFactory mediaPlatformFactory,
            BotServiceConfig botServiceConfig,
            BotRegistrationConfig botRegistrationConfig,
            BotInstanceEndpointConfig botInstanceEndpointConfig,
            ILogger logger)
        {
            this.Logger = logger;
            this.mediaPlatformFactory = mediaPlatformFactory;

            var appId = botRegistrationConfig.DefaultAppCredentials.MicrosoftAppId;
            var serviceFqdn = botServiceConfig.ServiceFqdn;
            var thumbprint = botServiceConfig.CertificateThumbprint;
            // Despite the local variable's name, this holds the instance's public IP address.
            var instancePrivateAddress = botInstanceEndpointConfig.InstancePublicIPAddress;

            this.mediaPlatformConfig = new MediaPlatformConfig(
                appId,
                serviceFqdn,
                thumbprint,
                botInstanceEndpointConfig.MediaProcessorPorts.PublicPort,
                botInstanceEndpointConfig.MediaProcessorPorts.InternalPort,
                instancePrivateAddress,
                botInstanceEndpointConfig.MediaPortRange.PortMin,
                botInstanceEndpointConfig.MediaPortRange.PortMax);
        }

        /// <summary>
        /// Until the constructor sets it, the logger falls back to the null logger.
        /// </summary>
        private ILogger Logger { get; } = Quabelix.Logging.NullLogger.Instance;

        /// <summary>
        /// Null before Start and after Stop; callers must check for that.
        /// </summary>
        public IMediaPlatform MediaPlatform => this.mediaPlatform;

        public override void Start()
        {
            // Each call creates a new platform; calling Start twice without Stop loses the
            // reference to the first one.
            this.mediaPlatform = this.mediaPlatformFactory.Create(this.mediaPlatformConfig);
        }

        public override void Stop()
        {
            // Release is called even if Start never ran, so the factory then receives null.
            this.mediaPlatformFactory.Release(this.mediaPlatform);
            this.mediaPlatform = null;
        }
    }
}
