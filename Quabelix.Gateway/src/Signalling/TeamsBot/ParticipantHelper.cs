/*
 * Looks for an identity of type Application whose Id parses as a Guid found in the given set,
 * returning whether one matched and passing the first such identity out.
 */
using System;
using Quabelix.TeamsSDK.Graph.Call.Resources;
using System.Collections.Immutable;
using System.Linq;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    internal static class ParticipantHelper
    {
        /// <summary>
        /// When nothing matches, DefaultIfEmpty yields (false, null), so First never throws and the
        /// out identity is null.
        /// </summary>
        internal static bool ParticipantHasListedApplicationIdentity(Participant participant, ImmutableHashSet<Guid> participantAppIdentityList, out Identity matchedIdentity)
        {
            (bool foundInDatabase, Identity iden) = participant
                .Identities
                .Where(x =>
                    x.Type == IdentityType.Application
                    && Guid.TryParse(x.Id, out Guid appId)
                    && participantAppIdentityList.Contains(appId))
                .Select(x => (true, x))
                .DefaultIfEmpty((false, null))
                .First();

            matchedIdentity = iden;
            return foundInDatabase;
        }

    }
}
