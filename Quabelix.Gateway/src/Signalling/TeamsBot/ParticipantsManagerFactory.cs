/*
 * Builds ParticipantsManager instances behind the factory interface, passing each argument through
 * unchanged.
 */
using System;
using System.Threading.Tasks;
using Quabelix.Logging;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Teams;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public class ParticipantsManagerFactory : IParticipantsManagerFactory
    {
        public IParticipantsManager Create(ITeamsMeetingMediaSession mediaSession, Action<object, RosterUpdateEventArgs> rosterUpdate,
            ILogger logger, Guid appId, CorrelationContext correlationContext, Func<string, Task<string>> identityInterceptor = null)
        {
            // When identityInterceptor is null, email lookups fall back to the standby identity.
            return new ParticipantsManager(mediaSession, rosterUpdate, logger, appId, correlationContext, identityInterceptor);
        }
    }
}
