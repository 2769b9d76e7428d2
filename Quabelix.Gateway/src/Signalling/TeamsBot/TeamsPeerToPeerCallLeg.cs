/*
 * Places a one-to-one Teams call (meet now) to the target whose id is taken from onlineMeeting.Id,
 * without a participants manager. All three app-identity lists passed to the base are empty. When
 * the call connects, the roster gets one made-up remote participant built from the meeting's id
 * and subject. The tag map is reduced to a single entry. Handler events go to base-class methods
 * as in the meeting leg, but without lobby handling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.Threading.Tasks;
using ILogger = Quabelix.Logging.ILogger;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	public class TeamsPeerToPeerCallLeg : TeamsCallLeg
	{
		private readonly IGraphCallClient graphCallClient;

		/// <summary>
		/// Set in DoCallAsync and read in OnCallConnected, so the Connected event must not fire
		/// before DoCallAsync has started.
		/// </summary>
		private OnlineMeeting? onlineMeeting;

		/// <summary>
		/// Unlike the meeting leg, graphCallClient is not null-checked here.
		/// </summary>
		public TeamsPeerToPeerCallLeg(
			IGraphCallClient graphCallClient,
			CallInfo callInfo,
			OnlineMeeting onlineMeeting,
			string tenantId,
			ITeamsMeetingCallHandlerFactory teamsMeetingCallHandlerFactory,
			ITeamsMeetingMediaSessionFactory teamsMeetingMediaSessionFactory,
			IMiniReactorFactory reactorFactory,
			ILogger logger) :
			base(
				callInfo,
				onlineMeeting,
				tenantId,
				ImmutableList<Guid>.Empty,
				ImmutableList<Guid>.Empty,
				ImmutableList<Guid>.Empty,
				teamsMeetingCallHandlerFactory,
				teamsMeetingMediaSessionFactory,
				reactorFactory,
				logger)
		{
			this.graphCallClient = graphCallClient;
		}

		/// <summary>
		/// Single() throws InvalidOperationException unless the map has exactly one entry. For
		/// example, the map {"p1": 7} becomes {7: ParticipantMsiDesc(0, 0)}, and the participant id
		/// is dropped.
		/// </summary>
		public override void UpdateParticipantIdToTagMap(
			IImmutableDictionary<string, uint> participantIdToTagMap)
		{
			// For Teams meet-now, there is only one remote participant,
			// the media from which arrives on a single MSI
			// and is not multiplexed.

			MediaSession!.UpdateTagToMsiMap(new Dictionary<uint, ParticipantMsiDesc> {{participantIdToTagMap.Single().Value, new ParticipantMsiDesc(0, 0)}}.ToImmutableDictionary());
		}

		protected override void ConfigureCallHandler(
			ITeamsMeetingCallHandler callHandler)
		{
			callHandler.Disconnecting += OnCallDisconnecting;
			callHandler.Disconnected += OnCallDisconnected;
			callHandler.Connected += OnCallConnected;
			callHandler.RecordingStateUpdated += OnRecordingStateUpdated;
			callHandler.TranscriptionStateUpdated += OnTranscriptionStateUpdated;
		}

		protected override async Task<ICall> DoCallAsync(
			ITeamsMeetingCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			OnlineMeeting onlineMeeting,
			CallInfo callInfo)
		{
			this.onlineMeeting = onlineMeeting;

			// The meeting id is sent as the peer-to-peer call target.
			return await graphCallClient!
				.MakeUserPeerToPeerCallAsync(
					callHandler,
					mediaSession,
					correlationId,
					tenantId,
					onlineMeeting.Id)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// The meeting leg returns 9 here.
		/// </summary>
		protected override int GetMaxVideoRecvSockets()
		{
			// Max number of media sockets that Teams supports for video reception.
			// This is 1 for a Teams peer-to-peer call (i.e. meet now).
			return 1;
		}

		private void OnRecordingStateUpdated(object? sender, RecordingStateUpdatedEventArgs e)
		{
			UpdateRecordingState(e);
		}

		private void OnTranscriptionStateUpdated(object? sender, TranscriptionStateUpdatedEventArgs e)
		{
			UpdateTranscriptionState(e);
		}

		/// <summary>
		/// Marks the Graph call connected before adding the single remote entry. This leg adds the
		/// entry only once, at connect time, and never removes or updates it.
		/// </summary>
		private void OnCallConnected(object? sender, EventArgs e)
		{
			GraphCallConnected();

			// Manually add to the roster the remote "fake" participant representing a Teams meet now
			UpdateRoster(new List<RosterParticipant> {new RosterParticipant(onlineMeeting!.Id, onlineMeeting.Subject, onlineMeeting.Subject, true, false, false)}.ToImmutableList(), ImmutableList<string>.Empty, ImmutableList<RosterParticipant>.Empty);
		}

		/// <summary>
		/// With no lobby, there are only two outcomes: rejected if the Graph call never connected,
		/// otherwise disconnected.
		/// </summary>
		private void OnCallDisconnected(object? sender, EventArgs e)
		{
			string logReason;
			if (!IsGraphCallConnected)
			{
				logReason = "Teams call rejected";
			}
			else
			{
				logReason = "Teams call disconnected";
			}

			Logger!.Info()
				.Message(logReason)
				.SetCorrelationContext(CorrelationContext)
				.Write();

			GraphCallDisconnected();
		}

		/// <summary>
		/// Same choice as OnCallDisconnected; the base class receives the reason with the Graph
		/// result info.
		/// </summary>
		private void OnCallDisconnecting(object? sender, GraphCallDisconnectingEventArgs e)
		{
			string logReason;
			if (!IsGraphCallConnected)
			{
				logReason = "Teams call rejected";
			}
			else
			{
				logReason = "Teams call disconnected";
			}

			GraphCallDisconnecting(logReason, e.ResultInfo);
		}
	}
}
