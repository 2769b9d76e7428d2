using System.Threading.Tasks;
using Quabelix.AppServices;
using Quabelix.Gateway.Config;
using Quabelix.TeamsSDK.Media;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Teams
{
    /// <summary>
    /// Owns the media platform built from the bot configuration; the platform exists from
    /// construction until dispose, and the service lifecycle methods do no work.
    /// </summary>
    public class BotMediaPlatformService : ThreadSafeDisposable, IService, IBotMediaPlatformService
    {
        private readonly IMediaPlatformFactory mediaPlatformFactory;
        private IDisposableMediaPlatform mediaPlatform;

        public BotMediaPlatformService(IMediaPlatformFactory mediaPlatformFactory, BotServiceConfig botServiceConfig, BotRegistrationConfig botRegistrationConfig, BotInstanceEndpointConfig botInstanceEndpointConfig)
        {
            this.mediaPlatformFactory = mediaPlatformFactory;

            // Arguments are positional: the public and internal media ports come from the same
            // mapping, and the media port range bounds are passed as given without being checked
            // here.
            var mediaPlatformConfig = new MediaPlatformConfig(
                botRegistrationConfig.AppCredentials.MicrosoftAppId,
                botServiceConfig.ServiceFqdn,
                botServiceConfig.CertificateThumbprint,                                               // TLS server certificate thumbprint
                botInstanceEndpointConfig.MediaProcessorPorts.PublicPort,                                      // Public TCP port for receiving media
                botInstanceEndpointConfig.MediaProcessorPorts.InternalPort,                                    // Local TCP port to receive media
                botInstanceEndpointConfig.InstancePublicIPAddress,                                    // Public IP to listen for media
                botInstanceEndpointConfig.MediaPortRange.PortMin,                                      // Bot media port min
                botInstanceEndpointConfig.MediaPortRange.PortMax);                                     // Bot media port max

            this.mediaPlatform = mediaPlatformFactory.Create(mediaPlatformConfig);
        }

        /// <summary>
        /// Returns null, so callers must not rely on a service name from this type.
        /// </summary>
        public string ServiceName => null;
        public IMediaPlatform MediaPlatform => this.mediaPlatform;

        public Task InitAsync() => Task.CompletedTask;

        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        /// <summary>
        /// The platform is handed back to the factory that created it rather than disposed
        /// directly; clearing the field makes MediaPlatform return null afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.mediaPlatformFactory.Release(this.mediaPlatform);
            this.mediaPlatform = null;
        }
    }
}
