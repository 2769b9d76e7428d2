/*
 * Call signalling routes; incoming requests map to the prefix itself because the route is empty.
 */
namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
    public static class HttpRouteConstants
    {
        public const string CallSignalingRoutePrefix = "api/calling";
        public const string OnIncomingRequestRoute = "";
    }
}
