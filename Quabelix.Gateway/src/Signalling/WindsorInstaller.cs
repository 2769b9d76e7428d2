/*
 * Castle Windsor installer that wires up the signalling gateway. It registers typed factories
 * generated by Windsor, a transient gateway call implementation and singleton factories for call
 * routing and media. Serialized action queues and mini reactors are transient, each made by its
 * singleton factory. Certificate validation, the X509 store provider, the generic web startup, the
 * Kestrel host factory and the web server factory that uses them are registered as well.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.Calling;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.Mcu;
using Quabelix.Gateway.Signalling.TeamsBot;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Threading.Tasks;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.Util.Authentication;

namespace Quabelix.Gateway.Signalling
{
    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(
            IWindsorContainer container,
            IConfigurationStore store)
        {
            // AsFactory makes Windsor generate the open generic factory, so each call resolves a
            // gateway call from the container; for the IMcuCallLeg and ITeamsMeetingCallLeg pair
            // that is the transient class registered next.
            container.Register(Component.For(typeof(IGatewayCallFactory<,>)).AsFactory());
            container.Register(Component.For<IGatewayCall<IMcuCallLeg, ITeamsMeetingCallLeg>>().ImplementedBy<QuabelixToTeamsMeetingGatewayCall>().LifestyleTransient());
            container.Register(Component.For<IMediaCallFactory>().ImplementedBy<MediaCallFactory>().LifestyleSingleton());
            container.Register(
                Component.For(typeof(ICallProtocolRequestRouterFactory<,,,,>)).ImplementedBy(typeof(DefaultCallProtocolRequestRouterFactory<,,,,>)).LifestyleSingleton(),
                Component.For(typeof(ICallFactory<,,,,>)).ImplementedBy(typeof(DefaultCallFactory<,,,,>)).LifestyleSingleton());
            container.Register(
                Component.For<ISerializedActionQueueFactory>().ImplementedBy<DefaultSerializedActionQueueFactory>().LifestyleSingleton(),
                Component.For<ISerializedActionQueue>().UsingFactoryMethod(kernel =>
                {
                    var factory = kernel.Resolve<ISerializedActionQueueFactory>();
                    try
                    {
                        return factory.Create();
                    }
                    finally
                    {
                        kernel.ReleaseComponent(factory);
                    }
                }).LifestyleTransient());
            container.Register(
                Component.For<IMiniReactorFactory>().ImplementedBy<DefaultMiniReactorFactory>().LifestyleSingleton(),
                Component.For<IMiniReactor>().UsingFactoryMethod(kernel =>
                {
                    var factory = kernel.Resolve<IMiniReactorFactory>();
                    try
                    {
                        return factory.Create();
                    }
                    finally
                    {
                        kernel.ReleaseComponent(factory);
                    }
                }).LifestyleTransient());
            // The typed factory hands out CertificateValidator instances, which are transient, so
            // each call gets its own validator.
            container.Register(Component.For<ICertificateValidatorFactory>().AsFactory(),
                Component.For<ICertificateValidator>().ImplementedBy<CertificateValidator>().LifestyleTransient());
            container.Register(Component.For<IX509ChainEngineFactory>().ImplementedBy<DefaultX509ChainEngineFactory>().LifestyleSingleton());
            container.Register(Component.For<IX509StoreProvider>().ImplementedBy<DefaultX509StoreProvider>().LifestyleSingleton());
            // The open generic registration gives one shared WebStartup instance for each closed
            // TControllerBase type.
            container.Register(Component.For(typeof(WebStartup<>)).ImplementedBy(typeof(WebStartup<>)).LifestyleSingleton());
            // WebServerFactory takes the host factory and the X509 store provider registered above
            // through its constructor.
            container.Register(
                Component.For<IWebServerHostFactory>().ImplementedBy<KestrelWebServerHostFactory>().LifestyleSingleton(),
                Component.For<IWebServerFactory>().ImplementedBy<WebServerFactory>().LifestyleSingleton());
        }
    }
}
