/*
 * Lets callers join a meeting by passing one JoinMeetingParameters object instead of its separate
 * fields. The extension unpacks the tenant, chat info, meeting info, guest identity and
 * audio-routing flag. It forwards them, together with the handler, media session, scenario id and
 * cancellation token, to the client's own JoinMeetingAsync overload.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.TeamsSDK.GraphCall
{
    /// <summary>
    /// Helpers for <see cref="IGraphCallClient"/>.
    /// </summary>
    public static class GraphCallClientExtensions
    {
        /// <summary>
        /// Joins a meeting.
        /// </summary>
        /// <param name="graphCallClient">The <see cref="IGraphCallClient"/> that will perform the operation.</param>
        /// <param name="callHandler"><see cref="IGraphCallHandler"/></param>
        /// <param name="mediaSession"><see cref="IMediaSession"/></param>
        /// <param name="msScenarioId"><see cref="Guid"/></param>
        /// <param name="joinMeetingParameters"><see cref="JoinMeetingParameters"/></param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/></param>
        public static Task JoinMeetingAsync(this IGraphCallClient graphCallClient,
          IGraphCallHandler callHandler,
          IMediaSession mediaSession,
          Guid msScenarioId,
          JoinMeetingParameters joinMeetingParameters,
          CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only the parameters object is checked here, because its properties are read
            // directly. The other arguments are passed through unchanged.
            if (joinMeetingParameters == null)
            {
                throw new ArgumentNullException(nameof(joinMeetingParameters));
            }

            // The client's task is returned without being awaited here, so failures from the join
            // show up when the caller awaits it.
            return graphCallClient.JoinMeetingAsync(
                callHandler,
                mediaSession,
                msScenarioId,
                joinMeetingParameters.TenantId,
                joinMeetingParameters.ChatInfo,
                joinMeetingParameters.MeetingInfo,
                joinMeetingParameters.GuestIdentity,
                joinMeetingParameters.RemoveFromDefaultAudioRoutingGroup,
                cancellationToken);
        }
    }
}
