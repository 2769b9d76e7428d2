/*
 * Registers in a Windsor container every class from each listed type's assembly that is based on
 * that type, exposing each under all its interfaces as a singleton.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.AppServices;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;

namespace Quabelix.Extensions.Hosting
{
    public class ServiceWindsorInstaller : IWindsorInstaller
    {
        private readonly ImmutableList<Type> services;

        public ServiceWindsorInstaller(IEnumerable<Type> services)
        {
            // The input is copied to an immutable list, so later changes to the caller's sequence
            // don't affect installation; each type must implement IService, or the constructor
            // throws on the first one that does not.
            this.services = services.ToImmutableList();
            foreach (var serviceType in this.services)
            {
                if (!typeof(IService).IsAssignableFrom(serviceType))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, $"Type {{0}} does not implement {{1}}.", serviceType, nameof(IService)));
                }
            }
        }

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            foreach (var serviceType in services)
            {
                _ = container.Register(Classes.FromAssemblyContaining(serviceType)
                        .BasedOn(serviceType)
                        .WithService.AllInterfaces()
                        .LifestyleSingleton()
                );
            }
        }
    }
}
