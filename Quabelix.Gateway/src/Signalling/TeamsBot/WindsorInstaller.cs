using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Quabelix.Gateway.Signalling.TeamsBot.Web;
using Quabelix.Web.AspNetCore.CastleWindsor;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	/// <summary>
	/// Installs components in a Windsor container so they are registered in the local process domain and can be resolved.
	/// Configures certain classes that are used via Factory Support
	/// IMPORTANT:  Make sure that Instance Scope for deps is compatible with ones for objects created by these factories:
	/// IMPORTANT:  https://stackoverflow.com/questions/2959791/associate-common-dependency-in-class-tree-using-windsor/15706597#15706597
	/// IMPORTANT:  See http://docs.castleproject.org/Windsor.Typed-Factory-Facility.ashx
	/// </summary>
	public class WindsorInstaller : IWindsorInstaller
	{
		public void Install(
			IWindsorContainer container,
			IConfigurationStore store)
		{
			// This is for the ITeamsMeetingCallLeg. IMPORTANT: See note above.
			container.Register(
				Component.For<ITeamsMeetingCallHandlerFactory>()
					.AsFactory(),
				Component.For<ITeamsMeetingCallHandler>()
					.ImplementedBy<TeamsMeetingCallHandler>()
					.LifestyleTransient() // Per factory dependecies supplied externally
			);

			container.Register(
				Component.For<ITeamsMeetingCallLegFactory>()
					.ImplementedBy<TeamsCallsManager>()
					.LifestyleTransient() // Per factory
			);

			container.Register(
				Component.For<ITeamsCallTargetResolverFactory>()
					.ImplementedBy<TeamsCallTargetResolverFactory>()
					.LifestyleSingleton() // Per factory
			);

			container.Register(
				Component.For<IParticipantsManagerFactory>()
					.ImplementedBy<ParticipantsManagerFactory>()
					.LifestyleTransient() // Per factory
			);

			container.Register(
				Component.For<IGraphCallWebServerFactory>()
					.AsFactory(),
				Component.For<IGraphCallWebServer>()
					.ImplementedBy<GraphCallWebServer>()
					.LifestyleTransient()); // Per factory

			container.Register(
				Component.For<RequestResponseCorrelationMiddleware>().ImplementedBy<RequestResponseCorrelationMiddleware>().LifestylePerAspNetCoreRequest());

			container.Register(
				Classes.FromThisAssembly()
					.BasedOn<GraphCallApiController>()
					.Configure(x => x.LifestylePerAspNetCoreRequest()));
		}
	}
}
