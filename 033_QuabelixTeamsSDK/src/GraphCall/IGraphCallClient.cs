namespace Quabelix.TeamsSDK.GraphCall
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

        Task<OnlineMeeting> GetOnlineMeetingAsync(
            Guid msScenarioId,
            string tenantId,
            string meetingId,
            CancellationToken cancellationToken = default(CancellationToken));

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

        Task<(string, string)> GetUserIdByEmailAsync(
            Guid msScenarioId,
            string tenantId,
            string email);

        Task<string> GetEmailByIdAsync(
            Guid msScenarioId,
            string tenantId,
            string id);

        Task<OnlineMeeting> CreateMeetingAsync(
            Guid msScenarioId,
            string tenantId,
            OnlineMeeting onlineMeeting,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<System.IO.Stream> GetAvatarStreamAsync(
            Guid msScenarioId,
            string tenantId,
            string id);
    }
}
