using Castle.Core;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.AppServices;
using Quabelix.Events;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling;
using Quabelix.Gateway.Signalling.HealthProbe;
using Quabelix.Gateway.Signalling.Mcu;
using Quabelix.Gateway.Signalling.Mcu.AvatarPolicy;
using Quabelix.Gateway.Signalling.TeamsBot;
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace TeamsGatewayV3
{
    public class ServiceWindsorInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Types are registered in list order, one registration per entry.
        /// </summary>
        private readonly IReadOnlyList<Type> services = new List<Type>
        {
            typeof(Config.AppConfigurationService),
            typeof(PmxMediaService),
            typeof(MediaProtocolPairRegistrationService),
            typeof(BotMediaPlatformService),
            typeof(GraphCallingPlatformService),
            typeof(HealthProbeService),
            typeof(GatewayCallControl),
            typeof(CallingService),
            typeof(ProtocolPairRegistrationService),
            typeof(AvatarPolicyService),
            typeof(McuAccessPointService),
            typeof(EventsManagerService)
        };

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            foreach(var service in services)
            {
                // Only debug builds check this, so a release build will register a type even when
                // it does not implement IService.
                Debug.Assert(typeof(IService).IsAssignableFrom(service), $"Type {service} does not implement {typeof(IService)}.");

                // Each type is scanned for in the assembly that defines it, and BasedOn also
                // matches derived classes, so a subclass in that assembly is registered too. Every
                // match is exposed under all its interfaces as one shared singleton.
                var registration = Classes.FromAssemblyContaining(service)
                    .BasedOn(service)
                    .WithService.AllInterfaces()
                    .LifestyleSingleton();

                container.Register(registration);
            }
        }
    }
}
