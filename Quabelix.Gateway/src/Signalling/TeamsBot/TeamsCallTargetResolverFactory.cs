/*
 * Creates a new TeamsCallTargetResolver for each Graph client passed in.
 */
using Quabelix.TeamsSDK.Graph;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public class TeamsCallTargetResolverFactory : ITeamsCallTargetResolverFactory
    {
        public ITeamsCallTargetResolver Create(IGraphClient graphClient)
        {
            return new TeamsCallTargetResolver(graphClient);
        }
    }
}
