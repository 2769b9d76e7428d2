/*
 * Joins a Teams meeting as a guest and keeps the leg's participant roster and lobby state in step
 * with the meeting. ConfigureCallHandler builds a participants manager over the media session.
 * That manager sends roster changes to UpdateRoster, lobby changes to UpdateLobbyState, and
 * resolves participant ids to e-mail addresses through the Graph client. DoCallAsync then joins
 * through the Graph call client. Call handler events go to the base class, and a disconnect is
 * sorted into rejected, denied from the lobby, or disconnected. ConfigureCallHandler must run
 * before UpdateParticipantIdToTagMap or any disconnect event, because those read
 * participantsManager without a null check.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.Threading.Tasks;
using ILogger = Quabelix.Logging.ILogger;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	public class TeamsMeetingCallLeg : TeamsCallLeg
	{
		/// <summary>
		/// GetMaxVideoRecvSockets returns this as is; the peer-to-peer leg returns 1 instead.
		/// </summary>
		private const int MaxVideoRecvSockets = 9;
		private readonly IGraphClient graphClient;
		private readonly IGraphCallClient graphCallClient;
		private readonly IParticipantsManagerFactory participantsManagerFactory;

		/// <summary>
		/// Stays null until ConfigureCallHandler creates it; Dispose releases it if it was ever
		/// created.
		/// </summary>
		private IParticipantsManager? participantsManager;

		/// <summary>
		/// The three app-identity lists are read from the config before the base constructor runs,
		/// so a null config fails with NullReferenceException rather than ArgumentNullException.
		/// Only the three dependencies kept in fields are null-checked here.
		/// </summary>
		public TeamsMeetingCallLeg(
			IGraphClient graphClient,
			IGraphCallClient graphCallClient,
			CallInfo callInfo,
			OnlineMeeting onlineMeeting,
			string tenantId,
			TeamsMeetingCallLegConfig teamsMeetingCallLegConfig,
			ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory,
			ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory,
			IParticipantsManagerFactory participantsManagerFactory,
			IMiniReactorFactory reactorFactory,
			ILogger logger) : base(
			callInfo,
			onlineMeeting,
			tenantId,
			teamsMeetingCallLegConfig.ParticipantAppIdentityDenyList,
			teamsMeetingCallLegConfig.ParticipantAppIdentityRecordingList,
			teamsMeetingCallLegConfig.ParticipantAppIdentityDeduplicationList,
			teamsMeetingCallHandlerFactory,
			teamsMeetingMediaSessionFactory,
			reactorFactory,
			logger)
		{
			this.graphClient = graphClient ?? throw new ArgumentNullException(nameof(graphClient));
			this.graphCallClient = graphCallClient ?? throw new ArgumentNullException(nameof(graphCallClient));
			this.participantsManagerFactory = participantsManagerFactory ?? throw new ArgumentNullException(nameof(participantsManagerFactory));
		}

		/// <summary>
		/// Passes the whole participant-id-to-tag map to the participants manager, which was
		/// created in ConfigureCallHandler.
		/// </summary>
		public override void UpdateParticipantIdToTagMap(
			IImmutableDictionary<string, uint> participantIdToTagMap)
		{
			// For Teams meetings, the media arrives from a generic SFU

			participantsManager!.SetIdToMap(participantIdToTagMap);
		}

		protected override void ConfigureCallHandler(
			ITeamsMeetingCallHandler callHandler)
		{
			// The manager is created over MediaSession, which must already exist here. Its roster
			// callback forwards the added, removed and updated participant lists unchanged to
			// UpdateRoster.
			participantsManager = participantsManagerFactory!.Create(
				MediaSession!,
				(o, e) => UpdateRoster(e.AddedParticipants, e.RemovedParticipants, e.UpdatedParticipants), // Delays the init to now because participants are added to/removed from MediaSession in events raised by the call handler.
				Logger,
				graphCallClient!.AppId,
				CorrelationContext,
				async (id) =>
				{
					// Looks up each participant's e-mail in the leg's tenant, using the primary
					// correlation id, and returns the result unchanged to the manager.
					var identity = await graphClient!.GetEmailByIdAsync(CorrelationContext.PrimaryCorrelationId, TenantId, id).ConfigureAwait(false);
					return identity;
				});

			// Lobby updates for the bot's own participant reach the base class through
			// OnLobbyStateUpdated.
			participantsManager.SelfParticipantInLobbyStateUpdated += OnLobbyStateUpdated;
			participantsManager.ConfigureCallHandler(callHandler);

			// These handlers only forward to base-class methods, so the base class sees the
			// connect, recording, transcription and disconnect transitions.
			callHandler.Disconnecting += OnCallDisconnecting;
			callHandler.Disconnected += OnCallDisconnected;
			callHandler.Connected += OnCallConnected;
			callHandler.RecordingStateUpdated += OnRecordingStateUpdated;
			callHandler.TranscriptionStateUpdated += OnTranscriptionStateUpdated;
		}

		/// <summary>
		/// The meeting leg adds no steps of its own around the join.
		/// </summary>
		protected override async Task<ICall> DoCallAsync(
			ITeamsMeetingCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			OnlineMeeting onlineMeeting,
			CallInfo callInfo)
		{
			return await JoinMeetingAsync(
					callHandler,
					mediaSession,
					correlationId,
					tenantId,
					onlineMeeting,
					callInfo)
				.ConfigureAwait(false);
		}

		protected override int GetMaxVideoRecvSockets()
		{
			// Max number of media sockets that Teams supports for video reception.
			return MaxVideoRecvSockets;
		}

		/// <summary>
		/// Runs whether or not disposing is true. The null check covers a leg whose
		/// ConfigureCallHandler never ran. The manager is disposed before the base class.
		/// </summary>
		protected override void Dispose(
			bool disposing)
		{
			participantsManager?.Dispose();

			base.Dispose(disposing);
		}

		private async Task<ICall> JoinMeetingAsync(
			ITeamsMeetingCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			OnlineMeeting onlineMeeting,
			CallInfo callInfo)
		{
			// The thread and message ids of the meeting chat identify the meeting for the join
			// request.
			var chatInfo = onlineMeeting.ChatInfo!;
			var organizerMeetingInfo = new OrganizerMeetingInfo { Organizer = onlineMeeting.Participants!.Organizer!.Identity! }; // Participants.Organizer, organizer.Identity non-null
			// May be null, so the log calls below use null-conditional access.
			var organizer = organizerMeetingInfo.Organizer.GetPrimaryIdentity();
			// The caller joins as a guest with a new random id on each join and shows the source's
			// display name from callInfo.
			var callerGuestIdentity = new Identity { Id = Guid.NewGuid().ToString(), DisplayName = callInfo.SourceDisplayName };

			Logger.Info()
				.Message("Joining Teams meeting")
				.Add("AppId", graphCallClient.AppId)
				.Add("TenantId", tenantId)
				.Add("ThreadId", chatInfo.ThreadId)
				.Add("MessageId", chatInfo.MessageId)
				.Add("ReplyChainMessageId", chatInfo.ReplyChainMessageId)
				.Add("MeetingId", onlineMeeting.Id)
				.Add("OrganizerId", organizer?.Id)
				.Add("OrganizerTenantId", organizer?.GetTenantId())
				.Add("OrganizerDisplayName", organizer?.DisplayName)
				.Add("CallerId", callerGuestIdentity.Id)
				.Add("CallerDisplayName", callerGuestIdentity.DisplayName)
				.Add("SourceIsTrusted", callInfo.SourceIsTrusted)
				.SetCorrelationContext(CorrelationContext)
				.Write();

			// SourceIsTrusted is passed through with the guest identity; the Graph call client
			// decides how to use it.
			return await graphCallClient!
				.JoinMeetingAsync(
					callHandler,
					mediaSession,
					correlationId,
					tenantId,
					chatInfo,
					organizerMeetingInfo,
					callInfo.SourceIsTrusted,
					callerGuestIdentity)
				.ConfigureAwait(false);
		}

		private void OnRecordingStateUpdated(object? sender, RecordingStateUpdatedEventArgs e)
		{
			UpdateRecordingState(e);
		}

		private void OnLobbyStateUpdated(object? sender, InLobbyStateUpdatedEventArgs e)
		{
			UpdateLobbyState(e);
		}

		private void OnTranscriptionStateUpdated(object? sender, TranscriptionStateUpdatedEventArgs e)
		{
			UpdateTranscriptionState(e);
		}

		private void OnCallConnected(object? sender, EventArgs e)
		{
			GraphCallConnected();
		}

		/// <summary>
		/// Chooses a reason from the state when the event fires. If the Graph call never connected,
		/// the call was rejected. If it connected but the bot is still in the lobby, it was denied
		/// from the lobby. Otherwise it is a normal disconnect. The reason is only logged, and then
		/// the base class is told.
		/// </summary>
		private void OnCallDisconnected(object? sender, EventArgs e)
		{
			string logReason;
			if (!IsGraphCallConnected)
			{
				logReason = "Teams call rejected";
			}
			else if (participantsManager!.SelfParticipantIsInLobby)
			{
				logReason = "Teams call denied from the lobby";
			}
			else
			{
				logReason = "Teams call disconnected";
			}

			Logger.Info()
				.Message(logReason)
				.SetCorrelationContext(CorrelationContext)
				.Write();

			GraphCallDisconnected();
		}

		/// <summary>
		/// Uses the same three-way choice as OnCallDisconnected, but passes the reason and the
		/// Graph result info to the base class instead of logging here.
		/// </summary>
		private void OnCallDisconnecting(object? sender, GraphCallDisconnectingEventArgs e)
		{
			string logReason;
			if (!IsGraphCallConnected)
			{
				logReason = "Teams call rejected";
			}
			else if (participantsManager!.SelfParticipantIsInLobby)
			{
				logReason = "Teams call denied from the lobby";
			}
			else
			{
				logReason = "Teams call disconnected";
			}

			GraphCallDisconnecting(logReason, e.ResultInfo);
		}
	}
}
