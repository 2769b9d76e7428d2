using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Quabelix.Gateway.Media.TeamsBot
{
	public class WindsorInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(new IRegistration[]
			{
				Component.For<ITeamsMeetingMediaSessionFactory>().AsFactory(),
				Component.For<ITeamsMeetingMediaSessionInternal>().ImplementedBy<TeamsMeetingMediaSession>().LifestyleTransient(),
			});
		}
	}
}
