/*
 * Reads the executable's configuration file once, in the constructor, and turns its bot section
 * and app settings into configuration objects for the calling platform, Teams media, MCU, PMX
 * media, meeting call legs, health probe, avatar policy and events. The public IP address and the
 * app credential are worked out first and passed to several of these objects, so they all carry
 * the same values. Secrets go through ReadAppSecret with the LocalMachine protection scope, and a
 * warning is logged when the stored value is plain text. The lifecycle methods do nothing, because
 * all reading, parsing and DNS lookup happens during construction, so a malformed setting makes
 * construction throw.
 */
using Microsoft.Extensions.Hosting;
using Quabelix.AppServices;
using Quabelix.Events;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.HealthProbe;
using Quabelix.Gateway.Signalling.Mcu.AvatarPolicy;
using Quabelix.Gateway.Signalling.TeamsBot;
using Quabelix.Logging;
using System;
using System.Configuration;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace TeamsGatewayV3.Config
{
    /// <summary>
    /// Builds every configuration object eagerly and exposes them through get-only properties that
    /// are set once and never reassigned.
    /// </summary>
    public class AppConfigurationService : IService, IAppConfiguration
    {
        public string ServiceName => "App Configuration Service";
        public GraphCallingPlatformServiceConfig GraphCallingPlatformServiceConfig { get; }
        public TeamsMediaPlatformServiceConfig TeamsMediaPlatformServiceConfig { get; }
        public McuConfig McuConfig { get; }
        public PmxMediaServiceConfig PmxMediaServiceConfig { get; }
        public TeamsMeetingCallLegConfig TeamsMeetingCallLegConfig { get; }
        public HealthProbeServiceConfig HealthProbeServiceConfig { get; }
        public AvatarPolicyServiceConfig AvatarPolicyServiceConfig { get; }
        public EventsFactoryConfig EventsFactoryConfig { get; }
        /// <summary>
        /// Used by the secret readers below to warn about plain-text values.
        /// </summary>
        private ILogger Logger { get; }

        public AppConfigurationService(ILogger logger)
        {
            // The logger has to be assigned first, because ReadMicrosoftAppCredentials and
            // ReadAzureEventHubConnectionString both log through it later in this constructor.
            Logger = logger;

            Logger.Debug("Opening configuration file");
            // ConfigurationUserLevel.None opens the configuration that applies to all users, which
            // is the executable's own .config file.
            var exeConfigFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var botConfigSection = new BotConfigSection(exeConfigFile);

            // Determine the public IP address
            var publicIpAddress = !string.IsNullOrEmpty(botConfigSection.InstancePublicIPAddress.Value)
                ? IPAddress.Parse(botConfigSection.InstancePublicIPAddress.Value)
                : GetPublicIpAddress(botConfigSection.ServiceFqdn.Value);

            // One credential instance is read here and shared by the graph calling config, the
            // media config (which uses only its app id) and the avatar policy config.
            var microsoftAppCredential = ReadMicrosoftAppCredentials(botConfigSection.AppCredentials);
            // The mapping supplies a public port and an internal port, and the graph config
            // receives both; the internal port is paired with the IPAddress.Any listen address.
            var callingControlPorts = botConfigSection.AppCallControlPorts.ReadPortMapping();
            // The Uri constructor throws UriFormatException when the place-call endpoint setting
            // is not a valid absolute URI.
            GraphCallingPlatformServiceConfig = new GraphCallingPlatformServiceConfig(
                                                botConfigSection.ServiceFqdn.Value,
                                                callingControlPorts.PublicPort,
                                                IPAddress.Any,
                                                callingControlPorts.InternalPort,
                                                botConfigSection.CertificateThumbprint.Value,
                                                new Uri(botConfigSection.EnterprisePlatformPlaceCallEndpointUri.Value),
                                                botConfigSection.AuthTokenResourceId.Value,
                                                botConfigSection.BotName.Value,
                                                microsoftAppCredential);

            // Read TeamsPlatformConfig
            var mediaProcessorPorts = botConfigSection.MediaProcessorPorts.ReadPortMapping();
            // The minimum and maximum of the range are passed through unchanged as the media
            // platform's port bounds.
            var teamsMediaPortRange = botConfigSection.MediaPortRange.ReadPortRange();
            TeamsMediaPlatformServiceConfig = new TeamsMediaPlatformServiceConfig(
                                                    new Quabelix.TeamsSDK.Media.MediaPlatformConfig(
                                                        microsoftAppCredential.MicrosoftAppId,
                                                        botConfigSection.ServiceFqdn.Value,
                                                        botConfigSection.CertificateThumbprint.Value,
                                                        mediaProcessorPorts.PublicPort,
                                                        mediaProcessorPorts.InternalPort,
                                                        publicIpAddress,
                                                        teamsMediaPortRange.PortMin,
                                                        teamsMediaPortRange.PortMax));

            // Read McuConfig
            McuConfig = new McuConfig(
                                    botConfigSection.McuWorkerCloudFqdns.Value,
                                    botConfigSection.CertificateAuthOptions.EnableCertAuth.Value,
                                    botConfigSection.CertificateAuthOptions.VerifyCertUsage.Value,
                                    botConfigSection.CertificateAuthOptions.CheckCertificateRevocation.Value,
                                    publicIpAddress,
                                    IPAddress.Any,
                                    botConfigSection.McuCallControlPort.Value,
                                    botConfigSection.CertificateThumbprint.Value);

            // Read Quabelix PMX config
            var installDir = exeConfigFile.AppSettings.Settings["QuabelixInstallDir"].Value;
            // The AppSettings indexer returns null for a missing key, so both QuabelixInstallDir
            // and GST_DEBUG must be present or reading .Value throws.
            var logLevel = exeConfigFile.AppSettings.Settings["GST_DEBUG"].Value;
            // PMX gets the shared public address to advertise and IPAddress.Any as its local
            // binding.
            PmxMediaServiceConfig = new PmxMediaServiceConfig(installDir,
                                                              logLevel,
                                                              publicIpAddress,
                                                              IPAddress.Any);

            // Read MeetingCallLegConfig
            TeamsMeetingCallLegConfig = new TeamsMeetingCallLegConfig(botConfigSection.TeamsMeetingParticipantAppIdentityDenyList.Value,
                                                                      botConfigSection.TeamsMeetingParticipantAppIdentityRecordingList.Value,
                                                                      botConfigSection.TeamsMeetingParticipantAppIdentityDeduplicationList.Value);

            // Read HealthProbe config
            HealthProbeServiceConfig = new HealthProbeServiceConfig(IPAddress.Any,
                                                                    botConfigSection.LBHealthProbePort.Value,
                                                                    botConfigSection.MaximumProcessorTime.Value,
                                                                    botConfigSection.MaximumNumberOfCalls.Value);

            // Read AvatarPolicyServiceConfig
            AvatarPolicyServiceConfig = new AvatarPolicyServiceConfig(
                                                                    new Uri(botConfigSection.EnterprisePlatformPlaceCallEndpointUri.Value),
                                                                    botConfigSection.AuthTokenResourceId.Value,
                                                                    microsoftAppCredential);

            // Set the up the Event Hub configuration
            var azureEventHubConnectionString = ReadAzureEventHubConnectionString(botConfigSection);
            // The second argument joins the service FQDN and the local host name with an
            // underscore, for example "svc" and "node1" give "svc_node1", so instances behind one
            // FQDN stay distinguishable.
            EventsFactoryConfig = new EventsFactoryConfig(azureEventHubConnectionString,
                                                          $"{botConfigSection.ServiceFqdn.Value}_{Dns.GetHostName()}",
                                                          botConfigSection.ServiceFqdn.Value,
                                                          botConfigSection.MaximumNumberOfCalls.Value,
                                                          publicIpAddress);
        }

        /// <summary>
        /// The constructor has already done everything, so there is nothing to initialize, start or
        /// stop.
        /// </summary>
        public Task InitAsync() => Task.CompletedTask;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;

        #region Private methods
        /// <summary>
        /// Called only when InstancePublicIPAddress is null or empty, and it resolves the service
        /// FQDN instead. Dns.GetHostEntry throws a SocketException when the name cannot be
        /// resolved.
        /// </summary>
        private static IPAddress GetPublicIpAddress(string publicFqdn)
        {
            var hostAddresses = Dns.GetHostEntry(publicFqdn).AddressList;
            // A name that resolves but returns no addresses is rejected here rather than failing
            // later with an index error.
            if (hostAddresses.Length == 0)
            {
                throw new InvalidOperationException("Could not resolve the hostname.");
            }

            // The first address returned is used, whether it is IPv4 or IPv6, so the order of the
            // DNS answer decides the result.
            var publicIpAddress = hostAddresses[0];
            return publicIpAddress;
        }

        private MsaAppCredential ReadMicrosoftAppCredentials(MsaAppCredentialConfigurationElement appCredentials)
        {
            // Guid.Parse throws FormatException if the configured app id is not a well-formed
            // GUID.
            var microsoftAppId = Guid.Parse(appCredentials.MicrosoftAppId.Value);
            // A false result means the value was not protected data. The out value is still used,
            // and the only difference is the warning.
            if (!appCredentials.MicrosoftAppPassword.ReadAppSecret(DataProtectionScope.LocalMachine, out var microsoftAppPassword))
            {
                Logger.Warn("Using plain-text app password! (Should only be done for development or testing!)");
            }
            return new MsaAppCredential(microsoftAppId, microsoftAppPassword);
        }

        /// <summary>
        /// Follows the same pattern as the app password, returning the connection string as a
        /// SecureString whether or not it was stored protected.
        /// </summary>
        private SecureString ReadAzureEventHubConnectionString(BotConfigSection botConfigSection)
        {
            if (!botConfigSection.AzureEventHubConnectionString.ReadAppSecret(DataProtectionScope.LocalMachine, out var azureEventHubConnectionString))
            {
                Logger.Warn("Using plain-text Azure Event Hub connection string! (Should only be done for development or testing!)");
            }
            return azureEventHubConnectionString;
        }
        #endregion Private methods
    }
}
