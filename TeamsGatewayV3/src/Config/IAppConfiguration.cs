/*
 * Gives read-only access to the configuration objects that AppConfigurationService builds, one
 * property for each gateway subsystem, so consumers can depend on the contract instead of the
 * configuration file.
 */
using Quabelix.Events;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.HealthProbe;
using Quabelix.Gateway.Signalling.Mcu.AvatarPolicy;
using Quabelix.Gateway.Signalling.TeamsBot;

namespace TeamsGatewayV3.Config
{
    /// <summary>
    /// Every member is a getter, so consumers can read the configuration but cannot replace any of
    /// it.
    /// </summary>
    public interface IAppConfiguration
    {
        GraphCallingPlatformServiceConfig GraphCallingPlatformServiceConfig { get; }
        TeamsMediaPlatformServiceConfig TeamsMediaPlatformServiceConfig { get; }
        McuConfig McuConfig { get; }
        PmxMediaServiceConfig PmxMediaServiceConfig { get; }
        TeamsMeetingCallLegConfig TeamsMeetingCallLegConfig { get; }
        HealthProbeServiceConfig HealthProbeServiceConfig { get; }
        AvatarPolicyServiceConfig AvatarPolicyServiceConfig { get; }
        EventsFactoryConfig EventsFactoryConfig { get; }
    }
}
