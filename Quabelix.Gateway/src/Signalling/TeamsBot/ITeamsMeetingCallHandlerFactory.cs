/*
 * Creates a call handler under a correlation context with three GUID app identity lists, for deny,
 * recording and deduplication, and releases handlers.
 */
using Quabelix.Calling;

using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface ITeamsMeetingCallHandlerFactory
    {
        ITeamsMeetingCallHandler Create(
            CorrelationContext correlationContext,
            IImmutableList<Guid> participantAppIdentityDenyList,
            IImmutableList<Guid> participantAppIdentityRecordingList,
            IImmutableList<Guid> participantAppIdentityDeduplicationList);

        void Release(ITeamsMeetingCallHandler callHandler);
    }
}
