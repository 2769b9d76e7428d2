using System;
using Microsoft.Graph.Communications.Calls;
using Quabelix.Logging;
using System.Collections.Immutable;
using Quabelix.TeamsSDK;
using Quabelix.Calling;
using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    /// <summary>
    /// The Bot is added and removed a lot of times as a part of the Teams Call.
    /// To count the Bot segment as one participant, this pipeline filters all added participants based on known Application Identity Id list.
    /// That way the single Bot Application Identity will be the parent participant for all further updates.
    /// Since we do not have any deterministic indicator that a Application Identity is the conference Bot, 
    /// the unique application list is passed from the call pipeline service.
    /// It is obtained by fetching the Application Identity which has a matching Phone identity for the value contained in the Tenant Data field configured in GatewayConfiguration (gwconfig)
    /// of the incoming call request.
    /// </summary>
    public class ParticipantDenyFilter : ITeamsRosterProcessor
    {
        private readonly ILogger logger;
        private readonly ImmutableHashSet<Guid> participantAppIdentityDenyList;
        private readonly CorrelationContext correlationContext;
        
        public ParticipantDenyFilter(ImmutableHashSet<Guid> participantAppIdentityDenyList, CorrelationContext correlationContext, ILogger logger)
        {
            this.logger = logger;
            this.correlationContext = correlationContext;
            this.participantAppIdentityDenyList = participantAppIdentityDenyList;
        }

        public void ParticipantCollectionUpdated(
            IImmutableList<Participant> addedParticipants,
            IImmutableList<Participant> removedParticipants,
            ParticipantCollectionUpdatedDelegate next)
        {
            ImmutableList<Participant> participantsToBeAddedFiltered = FilterParticipants(addedParticipants, true);
            ImmutableList<Participant> participantsToBeRemovedFiltered = FilterParticipants(removedParticipants, false);
            next(participantsToBeAddedFiltered, participantsToBeRemovedFiltered);
        }

        public void ParticipantUpdated(Participant updatedParticipant, ParticipantUpdatedDelegate next)
        {
            // If the first Application Identity is deny-listed then updates for this participant are not forwarded
            // Each participant can only have one Application Identity
            if (ParticipantHelper.ParticipantHasListedApplicationIdentity(updatedParticipant, participantAppIdentityDenyList, out Identity primaryDenyListedIdentity))
            {
                return;
            }

            next(updatedParticipant);
        }

        private ImmutableList<Participant> FilterParticipants(IImmutableList<Participant> participants, bool logFilteredParticipants)
        {
            ImmutableList<Participant>.Builder participantsNotDenyListed = ImmutableList.CreateBuilder<Participant>();

            foreach (Participant participant in participants)
            {
                if (ParticipantHelper.ParticipantHasListedApplicationIdentity(participant, participantAppIdentityDenyList, out Identity denyListedIdentity))
                {
                    if (logFilteredParticipants)
                    {
                        logger.Info(logOp => logOp
                        .Message("Participant was filtered out due to matching deny-listed identity")
                        .AddParticipant(participant, string.Empty)
                        .Add("DenyListedAppId", denyListedIdentity.Id)
                        .SetCorrelationContext(correlationContext));
                    }
                    continue;
                }

                participantsNotDenyListed.Add(participant);
            }

            return participantsNotDenyListed.ToImmutable();
        }
    }
}
