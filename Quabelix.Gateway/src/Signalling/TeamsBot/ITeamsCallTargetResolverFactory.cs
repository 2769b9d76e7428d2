/*
 * Creates a call target resolver that uses the given Graph client.
 */
using Quabelix.TeamsSDK.Graph;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsCallTargetResolverFactory
    {
        ITeamsCallTargetResolver Create(IGraphClient graphClient);
    }
}
