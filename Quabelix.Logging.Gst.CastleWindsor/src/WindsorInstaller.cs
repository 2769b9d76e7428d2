namespace Quabelix.Logging.Gst.CastleWindsor
{
    using Castle.Facilities.TypedFactory;
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;

    public class WindsorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // AsFactory needs the typed factory facility added to the container first; transient
            // lifestyle makes each factory request return a new LogHandler instance.
            container.Register(
                                                Component.For<ILogHandlerFactory>().AsFactory(),
                                                Component.For<ILogHandler>().ImplementedBy<LogHandler>().LifestyleTransient()
             );
        }
    }
}
