/*
 * Tracks whether a call is being recorded by watching roster changes that flow through a chain of
 * roster processors. Participants that are recording services, or that carry an application
 * identity from the configured list, are stored in a dictionary keyed by participant id. Each
 * change to that dictionary re-evaluates the recording state. The shared recordingStarted flag
 * makes RecordingStateUpdated fire only when the state flips, not on every roster change.
 * Recording-service participants are consumed here, while identity-listed participants are tracked
 * and still passed to the next processor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Quabelix.Calling;
using Quabelix.Logging;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph.Call.Resources;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    /// <summary>
    /// A processor that observes the roster to determine when the call starts or stops being recorded.
    /// </summary>
    public class RecordingServices : ITeamsRosterProcessor
    {
        private readonly ILogger logger;
        /// <summary>
        /// Application identities whose presence in the roster counts as recording, even when the
        /// participant is not flagged as a recording service.
        /// </summary>
        private readonly ImmutableHashSet<Guid> participantAppIdentityRecordingList;
        private readonly CorrelationContext correlationContext;

        public RecordingServices(ImmutableHashSet<Guid> participantAppIdentityRecordingList, CorrelationContext correlationContext, ILogger logger)
        {
            this.logger = logger;
            this.correlationContext = correlationContext;
            this.participantAppIdentityRecordingList = participantAppIdentityRecordingList;
        }

        /// <summary>
        /// Tracked participants keyed by participant id; the call counts as recording while any of
        /// them has no RecordingInfo or has status Recording.
        /// </summary>
        private readonly IDictionary<string, Participant> recordingServices = new Dictionary<string, Participant>();
        /// <summary>
        /// Last state announced through RecordingStateUpdated; it starts false, so the first
        /// detected recording raises Recorded.
        /// </summary>
        private bool recordingStarted;

        /// <summary>
        /// Raised when a recording state change has been detected.
        /// </summary>
        public event EventHandler<RecordingStateUpdatedEventArgs> RecordingStateUpdated;

        /// <summary>
        /// Splits each batch: recording-service participants are handled here and withheld from the
        /// next processor, while identity-listed participants are tracked and also passed on with
        /// every other participant. The next delegate is called exactly once with the remaining
        /// lists, even when both are empty.
        /// </summary>
        public void ParticipantCollectionUpdated(
            IImmutableList<Participant> addedParticipants,
            IImmutableList<Participant> removedParticipants,
            ParticipantCollectionUpdatedDelegate next)
        {
            var notHandledAddedParticipants = ImmutableList.CreateBuilder<Participant>();
            var notHandledRemovedParticipants = ImmutableList.CreateBuilder<Participant>();
            foreach (Participant participant in addedParticipants)
            {
                if (participant.IsRecordingService())
                {
                    OnRecordingServiceUpdated(participant);
                }
                else
                {
                    if (ParticipantHelper.ParticipantHasListedApplicationIdentity(participant, participantAppIdentityRecordingList, out var recordingListedIdentity))
                    {
                        logger.Info(logOp => logOp.Message("Participant triggered recording due to matching identity")
                                .AddParticipant(participant)
                                .Add("RecordingAppId", recordingListedIdentity.Id)
                                .SetCorrelationContext(correlationContext));

                        OnRecordingServiceUpdated(participant);
                    }

                    notHandledAddedParticipants.Add(participant);
                }
            }

            foreach (Participant participant in removedParticipants)
            {
                if (participant.IsRecordingService())
                {
                    OnRecordingServiceRemoved(participant);
                }
                else
                {
                    if (ParticipantHelper.ParticipantHasListedApplicationIdentity(participant, this.participantAppIdentityRecordingList, out var recordingListedIdentity))
                    {
                        logger.Info(logOp => logOp.Message("Participant removed that triggered recording due to matching identity")
                                .AddParticipant(participant)
                                .Add("RecordingListedAppId", recordingListedIdentity.Id)
                                .SetCorrelationContext(correlationContext));

                        OnRecordingServiceRemoved(participant);
                    }

                    notHandledRemovedParticipants.Add(participant);
                }
            }

            next(notHandledAddedParticipants.ToImmutable(), notHandledRemovedParticipants.ToImmutable());
        }

        /// <summary>
        /// Only recording-service updates are consumed here; any other participant, including an
        /// identity-listed one, goes to the next processor without changing the tracked state.
        /// </summary>
        public void ParticipantUpdated(Participant updatedParticipant, ParticipantUpdatedDelegate next)
        {
            if (updatedParticipant.IsRecordingService())
            {
                OnRecordingServiceUpdated(updatedParticipant);
            }
            else
            {
                next(updatedParticipant);
            }
        }

        private void OnRecordingServiceUpdated(Participant participant)
        {
            // Remove-then-Add replaces an existing entry for the same id, since Dictionary.Add
            // alone throws on a duplicate key and Remove on a missing key is a no-op.
            recordingServices.Remove(participant.Id);
            recordingServices.Add(participant.Id, participant);

            ChangeRecordingStateIfNeeded();
        }

        private void OnRecordingServiceRemoved(Participant participant)
        {
            // Removing an id that was never tracked leaves the dictionary unchanged, so the
            // re-evaluation below then raises nothing.
            recordingServices.Remove(participant.Id);

            ChangeRecordingStateIfNeeded();
        }

        /// <summary>
        /// Recomputes the state from all tracked participants and raises an event only on a
        /// transition. Example: two services are tracked, one Recording and one with another
        /// status, so isRecording is true; if recordingStarted is already true, nothing is logged
        /// or raised. Removing the Recording one leaves no match, so NotRecorded is raised and the
        /// flag is cleared.
        /// </summary>
        private void ChangeRecordingStateIfNeeded()
        {
            var foundRecordingParticipant = recordingServices.Values
                .FirstOrDefault(p => p.RecordingInfo == null || p.RecordingInfo.Status == Microsoft.Graph.RecordingStatus.Recording);

            bool isRecording = foundRecordingParticipant != null;
            if (isRecording && !recordingStarted)
            {
                var logOp = logger.Info()
                    .Message("Recording started")
                    .Add("RecordingParticipantId", foundRecordingParticipant.Id);

                // Without RecordingInfo, the participant's own primary identity is logged as the
                // initiator; if that identity or the Initiator is null, the initiator fields are
                // left out of the log entry.
                var initiator = foundRecordingParticipant.RecordingInfo == null ? foundRecordingParticipant.GetPrimaryIdentity() : foundRecordingParticipant.RecordingInfo.Initiator;

                if (initiator != null)
                {
                    logOp = logOp
                        .Add("InitiatorType", initiator.Type)
                        .Add("InitiatorId", initiator.Id)
                        .Add("InitiatorDisplayName", initiator.DisplayName);
                }
                logOp.SetCorrelationContext(correlationContext).Write();

                recordingStarted = true;

                RecordingStateUpdated?.Invoke(this, RecordingStateUpdatedEventArgs.Recorded);
            }

            if (!isRecording && recordingStarted)
            {
                logger.Info()
                    .Message("Recording stopped")
                    .SetCorrelationContext(correlationContext)
                    .Write();

                recordingStarted = false;

                RecordingStateUpdated?.Invoke(this, RecordingStateUpdatedEventArgs.NotRecorded);
            }
        }
    }

    /// <summary>
    /// Carries the new recording state; RecordingServices raises the shared Recorded and
    /// NotRecorded instances rather than creating one per event.
    /// </summary>
    public sealed class RecordingStateUpdatedEventArgs : EventArgs
    {
        public RecordingStateUpdatedEventArgs(bool isRecorded)
        {
            this.IsRecorded = isRecorded;
        }

        public static readonly RecordingStateUpdatedEventArgs Recorded = new RecordingStateUpdatedEventArgs(isRecorded: true);
        public static readonly RecordingStateUpdatedEventArgs NotRecorded = new RecordingStateUpdatedEventArgs(isRecorded: false);

        public bool IsRecorded { get; }
    }
}
