/*
 * Declares the call operations a consumer uses: joining a meeting and placing a one-to-one call to
 * a user by object id. Each takes a handler, a media session, a scenario id and a tenant id, and
 * returns the created ICall asynchronously.
 */
namespace Quabelix.TeamsSDK.Graph.Call
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Graph;
    using Microsoft.Graph.Communications.Calls;

    public interface IGraphCallClient
    {
        Guid ClientId { get; }

        Guid AppId { get; }

        /// <summary>
        /// The caller guest identity and the cancellation token are optional; the identity defaults
        /// to null.
        /// </summary>
        Task<ICall> JoinMeetingAsync(
            IGraphCallHandler callHandler,
            IMediaSession mediaSession,
            Guid msScenarioId,
            string tenantId,
            ChatInfo chatInfo,
            MeetingInfo meetingInfo,
            bool lobbyBypass,
            Identity callerGuestIdentity = default(Identity),
            CancellationToken cancellationToken = default(CancellationToken));

        Task<ICall> MakeUserPeerToPeerCallAsync(
            IGraphCallHandler callHandler,
            IMediaSession mediaSession,
            Guid msScenarioId,
            string tenantId,
            string objectId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
