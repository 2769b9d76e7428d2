/*
 * Builds the Teams call leg that matches a call's target protocol, passing along the shared
 * factories and config this class holds. Meeting legs also get the Graph client, the leg config
 * and the participants manager factory, while peer-to-peer legs get only the Graph call client and
 * the common dependencies.
 */
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;
using System;

using Microsoft.Graph;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public class TeamsCallsManager : ITeamsMeetingCallLegFactory
    {
        private readonly TeamsMeetingCallLegConfig teamsMeetingCallLegConfig;
        private readonly ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory;
        private readonly ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory;
        private readonly IParticipantsManagerFactory participantsManagerFactory;
        private readonly IMiniReactorFactory reactorFactory;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Every dependency is checked here, so a missing one fails at construction rather than
        /// when the first leg is made.
        /// </summary>
        public TeamsCallsManager(TeamsMeetingCallLegConfig teamsMeetingCallLegConfig, ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory, ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory, IParticipantsManagerFactory participantsManagerFactory, IMiniReactorFactory reactorFactory, ILoggerFactory loggerFactory)
        {
            this.teamsMeetingCallLegConfig = teamsMeetingCallLegConfig ?? throw new ArgumentNullException(nameof(teamsMeetingCallLegConfig));
            this.teamsMeetingCallHandlerFactory = teamsMeetingCallHandlerFactory ?? throw new ArgumentNullException(nameof(teamsMeetingCallHandlerFactory));
            this.teamsMeetingMediaSessionFactory = teamsMeetingMediaSessionFactory ?? throw new ArgumentNullException(nameof(teamsMeetingMediaSessionFactory));
            this.participantsManagerFactory = participantsManagerFactory ?? throw new ArgumentNullException(nameof(participantsManagerFactory));
            this.reactorFactory = reactorFactory ?? throw new ArgumentNullException(nameof(reactorFactory));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        /// <summary>
        /// Each leg gets its own logger named after its concrete type; any protocol other than
        /// TeamsMeeting and TeamsPeerToPeerCall throws CreateCallLegException with the protocol in
        /// the message.
        /// </summary>
        public IInternalTeamsMeetingCallLeg CreateCallLeg(IGraphClient graphClient, IGraphCallClient graphCallClient, CallInfo callInfo, OnlineMeeting onlineMeeting, string tenantId)
        {
            if (callInfo.TargetProtocol == CallProtocol.TeamsMeeting)
            {
                return new TeamsMeetingCallLeg(graphClient, graphCallClient, callInfo, onlineMeeting, tenantId, teamsMeetingCallLegConfig, teamsMeetingCallHandlerFactory, teamsMeetingMediaSessionFactory, participantsManagerFactory, reactorFactory, loggerFactory.Create(typeof(TeamsMeetingCallLeg)));
            }
            else if (callInfo.TargetProtocol == CallProtocol.TeamsPeerToPeerCall)
            {
                return new TeamsPeerToPeerCallLeg(graphCallClient, callInfo, onlineMeeting, tenantId, teamsMeetingCallHandlerFactory, teamsMeetingMediaSessionFactory, reactorFactory, loggerFactory.Create(typeof(TeamsPeerToPeerCallLeg)));
            }
            else
            {
                throw new Calling.Exceptions.CreateCallLegException($"Failed to create call leg for target protocol {callInfo.TargetProtocol}");
            }
        }
    }
}
