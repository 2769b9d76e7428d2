/*
 * Adapts a plain ILoggerFactory to the generic ILoggerFactory<ILogger> interface by forwarding
 * each Create call unchanged.
 */
namespace Quabelix.Logging.CastleWindsor
{
	using System;


	public class WrappingLoggingFactory : Quabelix.CastleWindsor.GenericLogging.ILoggerFactory<ILogger>
	{
		private readonly ILoggerFactory loggerFactory;


		public WrappingLoggingFactory(ILoggerFactory loggerFactory)
		{
			this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
		}


		#region ILoggerFactory<ILogger> Members

		/// <summary>
		/// Results and exceptions come straight from the wrapped factory; this class caches
		/// nothing.
		/// </summary>
		public ILogger Create(Type type) => this.loggerFactory.Create(type);


		public ILogger Create(string name) => this.loggerFactory.Create(name);

		#endregion
	}
}
