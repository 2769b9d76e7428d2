/*
 * Flattens a Microsoft Graph identity set into this SDK's Identity values.
 */
namespace Quabelix.TeamsSDK.GraphCall.Resources
{
    using System.Collections.Generic;
    using System.Linq;
    using MSGraph = Microsoft.Graph;

    public static class IdentitySetHelper
    {
        public static IEnumerable<Identity> GetIdentities(MSGraph.IdentitySet identitySet)
        {
            // A null set yields an empty sequence rather than null, so callers can enumerate it or
            // call FirstOrDefault on it without a check.
            if (identitySet == null)
            {
                return System.Array.Empty<Identity>();
            }
            else
            {
                // The order is fixed as user, guest, phone, application instance, application, so
                // callers that take FirstOrDefault get the first present one in that order.
                // Entries whose conversion returns null are filtered out, and the conversion runs
                // lazily again on each enumeration.
                return new[]
                {
                    (IdentityType.User, identitySet.User),
                    (IdentityType.Guest, MSGraph.IdentityExtensions.GetGuest(identitySet)),
                    (IdentityType.Phone, MSGraph.IdentityExtensions.GetPhone(identitySet)),
                    (IdentityType.ApplicationInstance, MSGraph.IdentityExtensions.GetApplicationInstance(identitySet)),
                    (IdentityType.Application, identitySet.Application),
                }
                .Select(x => Identity.FromMicrosoftGraphIdentity(x.Item1, x.Item2))
                .Where(x => x != null);
            }
        }
    }
}
