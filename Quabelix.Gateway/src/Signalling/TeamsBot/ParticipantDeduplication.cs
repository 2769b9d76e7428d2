using System;
using Microsoft.Graph.Communications.Calls;
using Quabelix.Logging;
using System.Collections.Immutable;
using System.Collections.Generic;
using Quabelix.TeamsSDK;
using Quabelix.Calling;
using Quabelix.TeamsSDK.Graph.Call.Resources;
using System.Linq;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    /// <summary>
    /// The Bot is added and removed a lot of times as a part of the Teams Call.
    /// To ensure the Bot is correctly dialed out to the conference only a single parent participant instance is used,
    /// and all re-added instances are filtered out using following logic:
    /// 1. Each participant is checked against the known Application Identity Id list
    /// 2. Re-added participant is filtered if an existing deduplicated Application Identity (with updated participant id) is present in this component cache
    /// 
    /// Since we do not have any deterministic indicator that a Application Identity is the conference Bot, 
    /// the unique application list is passed from the call pipeline service.
    /// It is obtained by getting the conference roster during solicited meeting, by
    /// fetching the Application Identity which has a matching Phone identity for the value contained in the Tenant Data field configured in GatewayConfiguration (gwconfig)
    /// of the incoming call request.
    /// </summary>
    public class ParticipantDeduplication : ITeamsRosterProcessor
    {
        private readonly ILogger logger;
        private readonly ImmutableHashSet<Guid> participantAppIdentityDeduplicationList;
        private readonly Dictionary<string, Participant> participantByIdentityId = new Dictionary<string, Participant>();
        private readonly Dictionary<string, Participant> deduplicatedParticipantsByParticipantId = new Dictionary<string, Participant>();
        private readonly CorrelationContext correlationContext;

        public ParticipantDeduplication(ImmutableHashSet<Guid> participantAppIdentityDeduplicationList, CorrelationContext correlationContext, ILogger logger)
        {
            this.logger = logger;
            this.correlationContext = correlationContext;
            this.participantAppIdentityDeduplicationList = participantAppIdentityDeduplicationList;
        }

        public void ParticipantCollectionUpdated(
            IImmutableList<Participant> addedParticipants, 
            IImmutableList<Participant> removedParticipants,
            ParticipantCollectionUpdatedDelegate next)
        {
            ImmutableList<Participant>.Builder participantsToBeRemoved = ImmutableList.CreateBuilder<Participant>();
            ImmutableList<Participant>.Builder participantsToBeAdded = ImmutableList.CreateBuilder<Participant>();

            foreach (Participant participant in removedParticipants)
            {
                // Filter out removal of deduplicated participant
                if (ParticipantHelper.ParticipantHasListedApplicationIdentity(participant, participantAppIdentityDeduplicationList, out Identity primaryDeduplicationIdentity))
                {
                    if (deduplicatedParticipantsByParticipantId.Remove(participant.Id))
                    {
                        continue;
                    }

                    participantByIdentityId.Remove(primaryDeduplicationIdentity.Id);
                }
                participantsToBeRemoved.Add(participant);
            }

            List<Participant> participants = new List<Participant>();
            participants.AddRange(deduplicatedParticipantsByParticipantId.Values);
            participants.AddRange(addedParticipants);

            // Deduplicated participants will be added back after their roster entry is updated
            deduplicatedParticipantsByParticipantId.Clear();

            foreach (Participant participant in participants)
            {
                if (ParticipantHelper.ParticipantHasListedApplicationIdentity(participant, participantAppIdentityDeduplicationList, out Identity deduplicationIdentity))
                {
                    if (participantByIdentityId.TryGetValue(deduplicationIdentity.Id, out Participant existingParticipantWithUniqueIdentity))
                    {
                        logger.Info(logOp => logOp
                            .Message("Participant was filtered out due to pre-existing identity")
                            .AddParticipant(existingParticipantWithUniqueIdentity, "Existing")
                            .AddParticipant(participant, "Duplicate")
                            .Add("DeduplicationAppId", deduplicationIdentity.Id)
                            .SetCorrelationContext(correlationContext));

                        // Deduplicated participant is added back to the list and dialed out when it updates its Id (due to being seen on a new node)
                        deduplicatedParticipantsByParticipantId.Add(participant.Id, participant);
                        continue;
                    }

                    participantByIdentityId[deduplicationIdentity.Id] = participant;
                }

                participantsToBeAdded.Add(participant);
            }

            // Pass deduplicated lists for next pipeline processor
            next(participantsToBeAdded.ToImmutable(), participantsToBeRemoved.ToImmutable());
        }

        public void ParticipantUpdated(Participant updatedParticipant, ParticipantUpdatedDelegate next)
        {
            // Each participant can only have one Application Identity
            if (ParticipantHelper.ParticipantHasListedApplicationIdentity(updatedParticipant, participantAppIdentityDeduplicationList, out Identity primaryDeduplicationIdentity))
            {
                // Deduplicated participant updated its Participant Id - update participant's roster entry
                if (deduplicatedParticipantsByParticipantId.ContainsKey(updatedParticipant.Id))
                {
                    deduplicatedParticipantsByParticipantId[updatedParticipant.Id] = updatedParticipant;
                    return;
                }

                participantByIdentityId[primaryDeduplicationIdentity.Id] = updatedParticipant;
            }

            next(updatedParticipant);
        }
    }
}
