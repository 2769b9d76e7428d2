using System;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Calls;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// The public surface for placing calls. Each placed call is tracked until the service removes
	/// it.
	/// </summary>
	public interface IGraphCallClient
	{
		Guid ClientId { get; }

		Task<OnlineMeeting> GetOnlineMeetingAsync(Guid correlationId, string tenantId, string meetingId);

		/// <summary>
		/// The handler passed in receives SetStatefulCall once the call is created, and
		/// StatefulCallRemoved when the service drops it.
		/// </summary>
		Task JoinMeetingAsync(
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			ChatInfo chatInfo,
			MeetingInfo meetingInfo,
			Identity callerGuestIdentity = null,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default);

		/// <summary>
		/// objectId is the target user's directory object id, which becomes the call's only target.
		/// </summary>
		Task MakeUserPeerToPeerCallAsync(
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			string objectId,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default);
	}
}
