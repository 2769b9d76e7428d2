/*
 * Splits a target address into tenant and target ids for a protocol. Those ids, with a scenario
 * id, are then resolved into an online meeting.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Graph;

using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsCallTargetResolver
    {
        (string tenantId, string targetId) ParseTeamsTargetAddress(CallProtocol targetProtocol, string targetAddress);
        Task<OnlineMeeting> ResolveTeamsTargetAsync(CallProtocol targetProtocol, string tenantId, string targetId, Guid msScenarioId);
    }
}
