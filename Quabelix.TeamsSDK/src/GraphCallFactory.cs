using System;
using Microsoft.Graph;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Builds the Call resources sent when placing calls. Every method rejects an empty correlation
	/// id.
	/// </summary>
	public class GraphCallFactory
	{
		/// <summary>
		/// The call has a single target and no chat or meeting info, which makes it a peer-to-peer
		/// call.
		/// </summary>
		public Call CreateTargetPeerToPeerCall(Guid correlationId, string tenantId, IdentitySet targetIdentitySet)
		{
			if (correlationId == Guid.Empty)
				throw new ArgumentNullException(nameof(correlationId));

			var participantInfo = new ParticipantInfo
			{
				Identity = targetIdentitySet
			};

			var call = new Call
			{
				TenantId = tenantId,
				CorrelationId = correlationId,
				Targets = new[] { participantInfo }
			};

			return call;
		}

		public Call CreateUserPeerToPeerCall(Guid correlationId, string tenantId, string targetUserObjectId)
		{
			if (correlationId == Guid.Empty)
				throw new ArgumentNullException(nameof(correlationId));

			var identitySet = new IdentitySet
			{
				User = new Identity
				{
					Id = targetUserObjectId
				}
			};

			return this.CreateTargetPeerToPeerCall(correlationId, tenantId, identitySet);
		}

		public Call CreateMeetingCall(
			Guid correlationId,
			string tenantId,
			ChatInfo chatInfo,
			MeetingInfo meetingInfo,
			Identity callerGuestIdentity = null,
			string subject = null)
		{
			// tenantId must be non-empty here, but the peer-to-peer methods accept it without
			// checking.
			if (string.IsNullOrEmpty(tenantId))
				throw new ArgumentNullException(nameof(tenantId));

			if (chatInfo == null)
				throw new ArgumentNullException(nameof(chatInfo));

			if (meetingInfo == null)
				throw new ArgumentNullException(nameof(meetingInfo));

			if (correlationId == Guid.Empty)
				throw new ArgumentNullException(nameof(correlationId));

			var call = new Call
			{
				TenantId = tenantId,
				CorrelationId = correlationId,
				Subject = subject,
				ChatInfo = chatInfo,
				MeetingInfo = meetingInfo
			};

			// The source always holds a guest identity slot. When callerGuestIdentity is null, the
			// call joins under the application's own identity.
			var sourceIdentitySet = new IdentitySet();
			sourceIdentitySet.SetGuest(callerGuestIdentity);

			call.Source = new ParticipantInfo
			{
				Identity = sourceIdentitySet
			};

			return call;
		}
	}
}
