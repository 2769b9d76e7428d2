/*
 * Creates a media session for a session id, sized by video receive sockets and maximum video and
 * presentation send streams, optionally allowing 1080p.
 */
using System;

using Microsoft.Graph.Communications.Calls;

using Quabelix.Gateway.Media.Pmx;
using Quabelix.Logging;

namespace Quabelix.Gateway.Media.Teams
{
    public interface ITeamsMeetingMediaSessionFactory
    {
        ITeamsMeetingMediaSession Create(
            Guid mediaSessionId, int numVideoRecvSockets, int maxNumVideoSendStreams, int maxNumPresentationSendStreams, bool allow1080p);
    }
}
