/*
 * Builds unsent Microsoft Graph Call objects for two cases: a peer-to-peer call to a single
 * target, and a call that joins an existing meeting. The user variant wraps an object id in an
 * IdentitySet and delegates to the target variant. The meeting variant checks its required inputs,
 * can mark the caller as a guest, and applies the outgoing call options.
 */
using System;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Call = Microsoft.Graph.Call;
using ChatInfo = Microsoft.Graph.ChatInfo;
using MeetingInfo = Microsoft.Graph.MeetingInfo;

namespace Quabelix.TeamsSDK.GraphCall
{
    public class GraphCallFactory : IGraphCallFactory
    {
        public Call CreateTargetPeerToPeerCall(string tenantId, IdentitySet targetIdentitySet)
        {
            var invitationParticipantInfo = new InvitationParticipantInfo { Identity = targetIdentitySet };
            var call = new Call
            {
                TenantId = tenantId,
                Targets = new[] { invitationParticipantInfo }
            };

            return call;
        }

        public Call CreateUserPeerToPeerCall(string tenantId, string targetUserObjectId)
        {
            // Only the user Id is set, so the identity's display name stays null.
            var targetIdentitySet = new IdentitySet { User = new Identity { Id = targetUserObjectId } };

            return CreateTargetPeerToPeerCall(tenantId, targetIdentitySet);
        }

        public Call CreateMeetingCall(
            string tenantId,
            ChatInfo chatInfo,
            MeetingInfo meetingInfo,
            bool lobbyBypass,
            Identity callerGuestIdentity = null,
            string subject = null)
        {
            // An empty tenant id is rejected the same way as a null one, both with
            // ArgumentNullException.
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentNullException(nameof(tenantId));
            }

            if (chatInfo == null)
            {
                throw new ArgumentNullException(nameof(chatInfo));
            }

            if (meetingInfo == null)
            {
                throw new ArgumentNullException(nameof(meetingInfo));
            }

            var call = new Call
            {
                TenantId = tenantId,
                Subject = subject,
                ChatInfo = chatInfo,
                MeetingInfo = meetingInfo,
            };

            // Without a guest identity, Source stays unset and the call carries no explicit
            // caller.
            if (callerGuestIdentity != null)
            {
                var source = new IdentitySet();
                source.SetGuest(callerGuestIdentity);
                call.Source = new ParticipantInfo { Identity = source };
            }

            // lobbyBypass is passed to the communications library's extension method rather than
            // set on a property here.
            call.SetOutgoingCallOptions(lobbyBypass);

            return call;
        }
    }
}
