/*
 * Builds Microsoft Graph Call resources for outgoing calls without sending them. Peer-to-peer
 * calls to a user go through CreateUserPeerToPeerCall, which wraps the object ID in an IdentitySet
 * and hands it to CreateTargetPeerToPeerCall. Meeting calls are built from chat and meeting info,
 * with an optional guest source and the outgoing call options applied last.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using System.Linq;

namespace Quabelix.TeamsSDK.Graph.Call
{
	public class GraphCallFactory : IGraphCallFactory
	{
		/// <summary>
		/// Creates a call with exactly one target; neither tenantId nor the identity set is
		/// validated here.
		/// </summary>
		public Microsoft.Graph.Call CreateTargetPeerToPeerCall(string tenantId, IdentitySet targetIdentitySet)
		{
			var targetInfo = new InvitationParticipantInfo
			{
				Identity = targetIdentitySet
			};
			var callResource = new Microsoft.Graph.Call
			{
				TenantId = tenantId,

				Targets = new[] { targetInfo }
			};
			return callResource;
		}

		public Microsoft.Graph.Call CreateUserPeerToPeerCall(string tenantId, string targetUserObjectId)
		{
			var identitySet = new IdentitySet
			{
				User = new Identity { Id = targetUserObjectId }
			};
			return CreateTargetPeerToPeerCall(tenantId, identitySet);
		}

		/// <param name="tenantId">Tenant ID</param>
		/// <param name="chatInfo">Chat info returned from Microsoft</param>
		/// <param name="meetingInfo">Meeting info returned from Microsoft</param>
		/// <param name="lobbyBypass">Disable lobby waiting</param>
		/// <param name="callerGuestIdentity"><see cref="Identity"/> instance representing the call source (join a meeting as a guest)</param>
		public Microsoft.Graph.Call CreateMeetingCall(string tenantId, ChatInfo chatInfo, MeetingInfo meetingInfo,
			bool lobbyBypass, Identity callerGuestIdentity = null, string subject = null)
		{
			// Only the tenant, chat info and meeting info are required, and an empty tenant string
			// is rejected the same as null.
			if (string.IsNullOrEmpty(tenantId))
			{
				throw new System.ArgumentNullException(nameof(tenantId));
			}
			if (chatInfo == null)
			{
				throw new System.ArgumentNullException(nameof(chatInfo));
			}
			if (meetingInfo == null)
			{
				throw new System.ArgumentNullException(nameof(meetingInfo));
			}

			var callResource = new Microsoft.Graph.Call
			{
				TenantId = tenantId,

				Subject = subject,

				ChatInfo = chatInfo,
				MeetingInfo = meetingInfo
			};

			// Without a guest identity, Source is left unset.
			if (callerGuestIdentity != null)
			{
				var identitySet = new IdentitySet();
				identitySet.SetGuest(callerGuestIdentity);

				callResource.Source = new ParticipantInfo
				{
					Identity = identitySet
				};
			}

			callResource.SetOutgoingCallOptions(lobbyBypass);

			return callResource;
		}
	}
}
