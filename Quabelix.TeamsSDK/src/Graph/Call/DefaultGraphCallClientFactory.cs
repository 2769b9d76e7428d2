/*
 * Builds GraphCallClient instances, each given the stored communications client builder factory, a
 * logger created for GraphCallClient, and the logger factory itself. The public constructor
 * supplies the default builder factory, while the internal one lets another be passed in.
 */
using Quabelix.Logging;
using Quabelix.TeamsSDK.Graph.Internal;
using System;

namespace Quabelix.TeamsSDK.Graph.Call
{
	public class DefaultGraphCallClientFactory : IGraphCallClientFactory
	{
		private readonly ICommunicationsClientBuilderFactory commsClientBuilderFactory;
		private readonly ILoggerFactory loggerFactory;

		public DefaultGraphCallClientFactory(ILoggerFactory loggerFactory)
			: this(loggerFactory, new DefaultCommunicationsClientBuilderFactory())
		{
		}

		internal DefaultGraphCallClientFactory(ILoggerFactory loggerFactory, ICommunicationsClientBuilderFactory commsClientBuilderFactory)
		{
			// Both dependencies are checked here, so Create never dereferences a null field.
			this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
			this.commsClientBuilderFactory =
				commsClientBuilderFactory ?? throw new ArgumentNullException(nameof(commsClientBuilderFactory));
		}

		/// <summary>
		/// Each call returns a new client; config and authenticationProvider are handed on as
		/// given.
		/// </summary>
		public IInternalGraphCallClient Create(GraphCallClientConfig config,
			Microsoft.Graph.Communications.Client.Authentication.IRequestAuthenticationProvider authenticationProvider)
		{
			return new GraphCallClient(config, authenticationProvider, commsClientBuilderFactory,
				loggerFactory.Create(typeof(GraphCallClient)), loggerFactory);
		}
	}
}
