/*
 * Builds Microsoft Graph Call objects for three cases: a peer-to-peer call to a target identity
 * set, a peer-to-peer call to a user object id, and a meeting call from chat and meeting info.
 */
namespace Quabelix.TeamsSDK.Graph.Call
{
    using Microsoft.Graph;

    public interface IGraphCallFactory
    {
        Call CreateTargetPeerToPeerCall(
            string tenantId,
            IdentitySet targetIdentitySet);

        Call CreateUserPeerToPeerCall(
            string tenantId,
            string targetUserObjectId);

        /// <summary>
        /// The caller guest identity and the subject are optional and default to null.
        /// </summary>
        Call CreateMeetingCall(
            string tenantId,
            ChatInfo chatInfo,
            MeetingInfo meetingInfo,
            bool lobbyBypass,
            Identity callerGuestIdentity = default(Identity),
            string subject = default(string));
    }
}
