/*
 * Creates a participants manager bound to a media session, a roster update callback, a logger, an
 * app id and a correlation context. The async string-to-string identity interceptor is optional
 * and defaults to null.
 */
using Microsoft.Graph.Communications.Calls;

using Quabelix.Calling;
using Quabelix.Gateway.Media.Teams;
using Quabelix.Logging;

using System;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface IParticipantsManagerFactory
    {
        IParticipantsManager Create(
            ITeamsMeetingMediaSession mediaSession,
            Action<object, RosterUpdateEventArgs> rosterUpdate,
            ILogger logger,
            Guid appId,
            CorrelationContext correlationContext,
            Func<string, Task<string>> identityInterceptor = null);
    }
}
