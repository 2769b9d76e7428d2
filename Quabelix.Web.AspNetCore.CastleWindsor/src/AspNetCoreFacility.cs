/*
 * On being added to a container, this facility installs a dependency sub-resolver in the kernel
 * and registers the cross-wiring service configurator as a singleton.
 */
using System;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.Registration;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    public class AspNetCoreFacility : AbstractFacility
    {
        /// <summary>
        /// Key of the extended property that AspNetCoreAware sets to true on a registration.
        /// </summary>
        internal const String IsAspNetCoreAwareComponentKey = "Quabelix.AspNetCoreFacility.IsAspNetCoreAwareComponent";

        protected override void Init()
        {
            Kernel.Resolver.AddSubResolver(new AspNetCoreDependencyResolver());
            Kernel.Register(Component.For<IServiceConfigurator>()
                .ImplementedBy<AspNetCoreCrossWireServiceConfigurator>().LifestyleSingleton());
        }
    }
}
