// Stand-in for the identity helpers the Graph communications SDK adds to namespace Microsoft.Graph:
// guest, phone and application-instance identities ride in IdentitySet.AdditionalData, a tenant id in
// Identity.AdditionalData; the primary identity is the first set one of user, guest, phone,
// application instance, application.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public static class IdentityExtensions
    {
        public static Identity GetGuest(this IdentitySet identitySet) => identitySet.Get("guest");

        public static void SetGuest(this IdentitySet identitySet, Identity identity) => identitySet.AdditionalData["guest"] = identity;

        public static Identity GetPhone(this IdentitySet identitySet) => identitySet.Get("phone");

        public static Identity GetApplicationInstance(this IdentitySet identitySet) => identitySet.Get("applicationInstance");

        public static string GetTenantId(this Identity identity) =>
            identity.AdditionalData != null && identity.AdditionalData.TryGetValue("tenantId", out object value) ? value?.ToString() : null;

        private static Identity Get(this IdentitySet identitySet, string key)
        {
            if (identitySet.AdditionalData == null || !identitySet.AdditionalData.TryGetValue(key, out object value))
            {
                return null;
            }

            // Set in this process it is an Identity; read from JSON it is the object's JSON.
            return value as Identity ?? (value as JObject)?.ToObject<Identity>();
        }
    }

    public static class IdentitySetExtensions
    {
        public static Identity GetPrimaryIdentity(this IdentitySet identitySet) =>
            new[]
            {
                identitySet.User,
                identitySet.GetGuest(),
                identitySet.GetPhone(),
                identitySet.GetApplicationInstance(),
                identitySet.Application,
            }.FirstOrDefault(identity => identity != null);
    }
}
