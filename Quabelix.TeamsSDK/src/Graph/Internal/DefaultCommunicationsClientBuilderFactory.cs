/*
 * Supplies a new CommunicationsClientBuilder on each Create call; Release does nothing, so
 * returned builders are simply dropped.
 */
using Microsoft.Graph.Communications.Client;

namespace Quabelix.TeamsSDK.Graph.Internal
{
	internal class DefaultCommunicationsClientBuilderFactory : ICommunicationsClientBuilderFactory
	{
		public ICommunicationsClientBuilder Create(string appName, string appId)
		{
			return new CommunicationsClientBuilder(appName, appId);
		}

		public void Release(ICommunicationsClientBuilder commsClientBuilder)
		{
		}
	}
}
