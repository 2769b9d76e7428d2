using System;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Calls;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Convenience overloads that all route to the interface's core JoinMeetingAsync.
	/// </summary>
	public static class IGraphCallClientExtensions
	{
		public static Task JoinMeetingAsync(
			this IGraphCallClient graphCallClient,
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			JoinMeetingParameters joinMeetingParameters,
			System.Threading.CancellationToken cancellationToken = default)
		{
			if (joinMeetingParameters == null)
				throw new ArgumentNullException(nameof(joinMeetingParameters));

			// Unpacks the parameters object into the core interface call.
			return graphCallClient.JoinMeetingAsync(
				callHandler,
				mediaSession,
				joinMeetingParameters.CorrelationId,
				joinMeetingParameters.TenantId,
				joinMeetingParameters.ChatInfo,
				joinMeetingParameters.MeetingInfo,
				joinMeetingParameters.GuestIdentity,
				joinMeetingParameters.RemoveFromDefaultAudioRoutingGroup,
				cancellationToken);
		}

		/// <summary>
		/// Joins a meeting returned by GetOnlineMeetingAsync, so callers do not have to pick out
		/// its chat and meeting info.
		/// </summary>
		public static Task JoinMeetingAsync(
			this IGraphCallClient graphCallClient,
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			OnlineMeeting meetingInfo,
			Identity callerGuestIdentity = null,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default)
		{
			// meetingInfo must not be null, because it is dereferenced before any check. The media
			// session is passed into the parameters object and also forwarded separately.
			var joinMeetingParameters = new JoinMeetingParameters(meetingInfo.ChatInfo, meetingInfo.MeetingInfo, mediaSession, false)
			{
				TenantId = tenantId,
				GuestIdentity = callerGuestIdentity,
				CorrelationId = correlationId,
				RemoveFromDefaultAudioRoutingGroup = removeFromDefaultAudioRoutingGroup
			};

			return graphCallClient.JoinMeetingAsync(
				callHandler,
				mediaSession,
				joinMeetingParameters,
				cancellationToken);
		}
	}
}
