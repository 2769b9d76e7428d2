/*
 * Registers the media components with a Castle Windsor container: a typed factory for media calls,
 * the call implementation it produces, and single shared instances of the memory pool, pipe reader
 * and log handler factories.
 */
using Quabelix.Gateway.Media.Pmx;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Quabelix.IO;
using Quabelix.Logging.Gst;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Pmx
{
    public class WindsorInstaller : IWindsorInstaller
    {
        /// <summary>
        /// AsFactory needs the typed factory facility to be added to the container first.
        /// </summary>
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // This registers the media call factory.
            container.Register(Component.For(typeof(IMediaCallFactory<,>)).AsFactory());
            // Transient, so every resolve, including one through the factory, builds a new
            // RtpToAppMediaCall; the other components are singletons shared across the container.
            container.Register(Component.For<IMediaCall<IRtpMediaConnector, IAppMediaConnector>>()
                .ImplementedBy<RtpToAppMediaCall>()
                .LifestyleTransient());
            
            //Register the native memory pool factory (for memory management)
            container.Register(Component.For<INativeMemoryPoolFactory>().ImplementedBy<NativeMemoryPoolFactory>().LifestyleSingleton());

            // Register the message reader factory for the event bus.
            container.Register(
                Component.For<INamedPipeMessageReaderFactory>().ImplementedBy<NamedPipeMessageReaderFactory>().LifestyleSingleton());

            container.Register(Component.For<ILogHandlerFactory>().ImplementedBy<LogHandlerFactory>().LifestyleSingleton());
        }
    }
}
