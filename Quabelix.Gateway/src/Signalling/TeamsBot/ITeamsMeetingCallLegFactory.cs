/*
 * Builds an internal Teams meeting call leg from a Graph client and a Graph call client, the call
 * info, an online meeting and a tenant id.
 */
using Microsoft.Graph;

using Quabelix.Calling;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsMeetingCallLegFactory
    {
        IInternalTeamsMeetingCallLeg CreateCallLeg(
            IGraphClient graphClient,
            IGraphCallClient graphCallClient,
            CallInfo callInfo,
            OnlineMeeting onlineMeeting,
            string tenantId);
    }
}
