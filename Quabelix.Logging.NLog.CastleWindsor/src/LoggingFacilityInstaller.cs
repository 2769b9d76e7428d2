/*
 * Windsor calls Install when this installer runs against a container; it adds LoggingFacility
 * there, and LogUsing makes the facility build its loggers with the NLog-backed LoggerFactory.
 */
namespace Quabelix.Logging.NLog.CastleWindsor
{
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;

    using Quabelix.Logging.CastleWindsor;

    public class LoggingFacilityInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.AddFacility<LoggingFacility>(f => f.LogUsing<LoggerFactory>());
        }
    }
}
