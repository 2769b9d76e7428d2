/*
 * Hands a caller-supplied logger factory to a Windsor container, both as a singleton component
 * and, through a wrapper, as the source the generic logging facility uses to create ILogger
 * instances.
 */
namespace Quabelix.Logging.CastleWindsor
{
	using System;
	using Castle.MicroKernel.Registration;
	using Castle.MicroKernel.SubSystems.Configuration;
	using Castle.Windsor;
	using Quabelix.CastleWindsor.GenericLogging;


	public class LoggingFacilityInstaller : IWindsorInstaller
	{
		private readonly ILoggerFactory loggerFactory;


		public LoggingFacilityInstaller(ILoggerFactory loggerFactory)
		{
			this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		}


		#region IWindsorInstaller Members

		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.Register(Component.For<ILoggerFactory>().Instance(this.loggerFactory).LifestyleSingleton());

			// The facility expects the generic factory interface, so the plain factory is adapted
			// rather than passed directly.
			container.AddFacility<LoggingFacility<ILogger>>(f => f.LogUsing(new WrappingLoggingFactory(this.loggerFactory)));
		}

		#endregion
	}
}
