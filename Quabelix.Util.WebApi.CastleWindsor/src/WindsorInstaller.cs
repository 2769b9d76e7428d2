using System;
using System.Linq;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.Util.WebApi.Authentication;

namespace Quabelix.Util.WebApi.CastleWindsor
{
    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            var registeredFacilityTypes = container.Kernel.GetFacilities().Select(x => x.GetType());

            // Exact type match, so a subclass of TypedFactoryFacility does not count; the facility
            // must be added before this installer runs, or AsFactory below has nothing to build
            // the factory.
            var isRegistered = registeredFacilityTypes.Any(t => typeof(TypedFactoryFacility) == t);
            if (!isRegistered)
            {
                throw new Exception(String.Format("{0} depends on {1}", GetType(),
                    typeof(TypedFactoryFacility)));
            }

            container.Register(
                Component.For<ICertificateValidatorFactory>()
                .AsFactory(),
                Component.For<ICertificateValidator>()
                .ImplementedBy<CertificateValidator>().LifestyleTransient()
            );
        }
    }
}
