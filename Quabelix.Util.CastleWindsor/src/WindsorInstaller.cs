using Quabelix.IO;
using Quabelix.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Quabelix.Util.CastleWindsor
{
    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient gives every resolve its own reactor, so reactors share no state.
            container.Register(Component.For<IMiniReactor>().ImplementedBy<MiniReactor>().LifestyleTransient());

            // AsFactory needs the TypedFactoryFacility added to the container first; Windsor then
            // implements the factory interface itself, and each reader it returns is transient, so
            // a new one comes per call.
            container.Register(Component.For<INamedPipeMessageReaderFactory>().AsFactory(),
                               Component.For<INamedPipeMessageReader>().ImplementedBy<NamedPipeMessageReader>().
                                         LifestyleTransient());
        }
    }
}
