/*
 * Routes for the avatar policy web API: a versioned prefix, the avatar route and a calling prefix.
 */
namespace Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.Web
{
    public static class RouteConstants
    {
        public const string CallRoutePrefix = "api/avatarpolicy/v1";

        public const string RequestAvatarRoute = "avatar";
        public const string CallSignalingRoutePrefix = "api/calling";
    }
}
