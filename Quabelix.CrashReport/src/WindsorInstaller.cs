/*
 * Registers FileSystemExceptionDumper as the singleton IExceptionDumper in a Castle Windsor
 * container, so every resolve of that interface returns the same instance.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Quabelix.CrashReport
{
    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IExceptionDumper>().ImplementedBy<FileSystemExceptionDumper>().LifestyleSingleton()
            );
        }
    }
}
