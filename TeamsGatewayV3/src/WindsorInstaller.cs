/*
 * Registers the gateway's infrastructure components in Castle Windsor: PMX root objects, the media
 * platform and its typed factory, per-service configuration objects taken from IAppConfiguration,
 * and client, authentication and media platform services. Singletons are created once, on first
 * resolution, and then shared. Transients are created anew for each resolution.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.PmxSharp;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.TeamsSDK.Media;

namespace TeamsGatewayV3
{
    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // One IPmxRootFactory is shared, while each resolution of IPmxRoot builds a new
            // PmxRoot.
            container.Register(
                Component
                    .For<IPmxRootFactory>()
                    .ImplementedBy<PmxRootFactory>()
                    .LifestyleSingleton(),
                Component
                    .For<IPmxRoot>()
                    .ImplementedBy<PmxRoot>()
                    .LifestyleTransient()
            );

            // AsFactory has TypedFactoryFacility generate the IMediaPlatformFactory
            // implementation, so that facility must already be added. IDisposableMediaPlatform is
            // transient, so each resolution through the factory yields a new MediaPlatform.
            container.Register(
                Component
                    .For<IMediaPlatformFactory>()
                    .AsFactory(),
                Component
                    .For<IDisposableMediaPlatform>()
                    .ImplementedBy<MediaPlatform>()
                    .LifestyleTransient()
            );

            // Each config type is read from one property of IAppConfiguration, which must be
            // resolvable from the container. As singletons they keep the value read at first
            // resolution, so a later change to that property is not seen by components that
            // already hold it.
            container.Register(
                Component
                    .For<Quabelix.Gateway.Signalling.TeamsBot.GraphCallingPlatformServiceConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().GraphCallingPlatformServiceConfig)
                    .LifestyleSingleton(),
                Component
                    .For<Quabelix.Gateway.Media.Teams.TeamsMediaPlatformServiceConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().TeamsMediaPlatformServiceConfig)
                    .LifestyleSingleton(),
                Component
                    .For<McuConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().McuConfig)
                    .LifestyleSingleton(),
                Component
                    .For<PmxMediaServiceConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().PmxMediaServiceConfig)
                    .LifestyleSingleton(),
                Component
                    .For<Quabelix.Gateway.Signalling.TeamsBot.TeamsMeetingCallLegConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().TeamsMeetingCallLegConfig)
                    .LifestyleSingleton(),
                Component
                    .For<Quabelix.Gateway.Signalling.HealthProbe.HealthProbeServiceConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().HealthProbeServiceConfig)
                    .LifestyleSingleton(),
                Component
                    .For<Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.AvatarPolicyServiceConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().AvatarPolicyServiceConfig)
                    .LifestyleSingleton(),
                Component
                    .For<Quabelix.Events.EventsFactoryConfig>()
                    .UsingFactoryMethod(kernel => kernel.Resolve<Config.IAppConfiguration>().EventsFactoryConfig)
                    .LifestyleSingleton()
            );

            // The Graph client, call client and authentication provider factories registered here
            // and below are each one shared instance.
            container.Register(
                Component
                    .For<IGraphClientFactory>()
                    .ImplementedBy<DefaultGraphClientFactory>()
                    .LifestyleSingleton()
            );

            container.Register(
                Component
                    .For<IGraphCallClientFactory>()
                    .ImplementedBy<DefaultGraphCallClientFactory>()
                    .LifestyleSingleton()
            );

            container.Register(
                Component
                    .For<IAuthenticationProviderFactory>()
                    .ImplementedBy<DefaultAuthenticationProviderFactory>()
                    .LifestyleSingleton()
            );

            // A single SkypeBotMediaPlatform is shared by every component that depends on
            // ISkypeBotMediaPlatform.
            container.Register(
                Component
                    .For<ISkypeBotMediaPlatform>()
                    .ImplementedBy<SkypeBotMediaPlatform>()
                    .LifestyleSingleton()
            );
        }
    }
}
