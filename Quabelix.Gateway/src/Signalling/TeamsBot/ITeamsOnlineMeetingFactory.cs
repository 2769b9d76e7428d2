using System.Threading.Tasks;

using Quabelix.Gateway.Signalling.Core;
using Quabelix.TeamsSDK.GraphCall;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsOnlineMeetingFactory
    {
        /// <summary>
        ///     Only used by Teams Meeting Bot:
        /// 
        ///     Retrieves or create an online meeting from Teams infrastructure.
        /// 
        ///     It's now only used when your administrator restricted a team meeting in a team (a.k.a restricted Group meeting). We have
        ///     stored the naked join url of your restricted team meeting in relevant node. Now when a Teams client joins a restricted
        ///     team meeting, the client view will show "you don't have permission to see this conversation, contact organizers". A
        ///     NotAJoinUrl boolean field exists on naked Team meeting url, meaning
        ///     this url is not used as a join url. Therefore when a Teams client detects that the join url is NotAJoinUrl field is
        ///     `true`, it would request an online meeting from Join Url (Graph API: onlinemeeting/meetingInfo) to check if the meeting
        ///     is `end to end encrypted`. If it is true, then the Teams client will try to setup an end to end encrypted call -- which
        ///     now has bugs with our Teams Meeting Bot -- therefore when a Teams client hits this scenario, the Teams client window
        ///     will be blank.
        ///
        ///     The workaround is if we detect the call is using a restricted group meeting url, for meeting id &lt; v2:open..., and
        ///     are using the main process role is `Teams Meeting Bot`, then we would request onlinemeeting/meetingInfo query to
        ///     workaround this issue.
        /// </summary>
        Task<Microsoft.Graph.OnlineMeeting> GetOrCreateOnlineMeetingAsync(
            IGraphCallClient graphClient,
            CallInfo callInfo,
            string tenantId,
            string meetingId);
    }
}
