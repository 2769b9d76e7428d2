/*
 * Registers TeamsMeetingMediaSessionFactory with the Castle Windsor container as the
 * implementation of ITeamsMeetingMediaSessionFactory. It uses a transient lifestyle, so each
 * resolve creates a new instance.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Quabelix.Gateway.Media.Teams
{
    public class WindsorInstaller :
        IWindsorInstaller
    {
        /// <inheritdoc />
        public void Install(
            IWindsorContainer container,
            IConfigurationStore store)
        {
            container.Register(
                Component.For<ITeamsMeetingMediaSessionFactory>()
                    .ImplementedBy<TeamsMeetingMediaSessionFactory>()
                    .LifestyleTransient());
        }
    }
}
