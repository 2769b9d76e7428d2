/*
 * Turns a Teams target address into a tenant id and a target id, then looks the target up through
 * Microsoft Graph and returns it as an OnlineMeeting. Meeting targets are fetched by meeting id,
 * while peer-to-peer targets are found by user email and wrapped in an OnlineMeeting carrying the
 * user's id and display name.
 */
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Graph.Call;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Graph;
using Quabelix.TeamsSDK.Graph;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public class TeamsCallTargetResolver : ITeamsCallTargetResolver
    {
        private static readonly Dictionary<CallProtocol, Regex> TeamsMeetingAddressMap = new Dictionary<CallProtocol, Regex>
        {
            { CallProtocol.TeamsMeeting, new Regex(@"^(?<targetId>\d+)@(?<tenantId>[\w\-]+)$", RegexOptions.Compiled | RegexOptions.Singleline) },
            { CallProtocol.TeamsPeerToPeerCall, new Regex(@"^(?<targetId>[\.\@\w\-]+)@(?<tenantId>[\w\-]+)$", RegexOptions.Compiled | RegexOptions.Singleline) }
        };

        private readonly IGraphClient graphClient;

        public TeamsCallTargetResolver(IGraphClient graphClient)
        {
            this.graphClient = graphClient ?? throw new ArgumentNullException(nameof(graphClient));
        }

        /// <summary>
        /// Returns the tenant first, then the target; a protocol missing from the map or an address
        /// that does not match throws ArgumentException.
        /// </summary>
        public (string tenantId, string targetId) ParseTeamsTargetAddress(CallProtocol targetProtocol, string targetAddress)
        {
            if (!TeamsMeetingAddressMap.TryGetValue(targetProtocol, out var targetAddressRegex))
            {
                throw new ArgumentException("Invalid Teams target protocol", nameof(targetProtocol));
            }

            var match = targetAddressRegex.Match(targetAddress);
            if (!match.Success)
            {
                throw new ArgumentException("Invalid Teams target address", nameof(targetAddress));
            }

            var targetId = match.Groups["targetId"].Value;
            var tenantId = match.Groups["tenantId"].Value;

            return (tenantId, targetId);
        }

        public async Task<OnlineMeeting> ResolveTeamsTargetAsync(CallProtocol targetProtocol, string tenantId, string targetId, Guid msScenarioId)
        {
            // Only the same two protocols as the address map are accepted; anything else throws.
            switch (targetProtocol)
            {
                case CallProtocol.TeamsPeerToPeerCall:
                    return await GetOnlineMeetingForPeerToPeerCallAsync(graphClient, tenantId, targetId, msScenarioId).ConfigureAwait(false);
                case CallProtocol.TeamsMeeting:
                    return await GetOnlineMeetingForTeamsMeetingCallAsync(graphClient, tenantId, targetId, msScenarioId).ConfigureAwait(false);
                default:
                    throw new InvalidOperationException($"Unsupported call protocol: {targetProtocol}.");
            }
        }

        private static Task<OnlineMeeting> GetOnlineMeetingForTeamsMeetingCallAsync(IGraphClient graphClient, string tenantId, string meetingId, Guid msScenarioId)
        {
            // The Graph request is made with CancellationToken.None, so it cannot be cancelled.
            return graphClient.GetOnlineMeetingAsync(msScenarioId, tenantId, meetingId, CancellationToken.None);
        }

        private static async Task<OnlineMeeting> GetOnlineMeetingForPeerToPeerCallAsync(IGraphClient graphClient, string tenantId, string userEmail, Guid msScenarioId)
        {
            var (userId, displayName) = await graphClient.GetUserIdByEmailAsync(msScenarioId, tenantId, userEmail).ConfigureAwait(false);
            // A null user id becomes an exception naming the email that was searched.
            if (userId == null)
            {
                throw new InvalidOperationException($"User {userEmail} was not found in Teams.");
            }

            // Convert AAD object ID to an OnlineMeeting format which represents a Teams P2P call
            return new OnlineMeeting { Id = userId, Subject = displayName };
        }
    }
}
