/*
 * Route pieces for the MCU web API: a versioned command prefix with incoming, ack and events
 * routes, and a versioned resolve prefix with a resolve route.
 */
namespace Quabelix.Gateway.Signalling.Mcu.Web
{
    public static class RouteConstants
    {
        public const string CallRoutePrefix = "api/calling/command/v1";
        public const string CallOnIncomingRoute = "incoming";
        public const string CallOnAckRoute = "ack";
        public const string CallOnEventsRoute = "events";

        public const string ResolveMeetingRoutePrefix = "api/resolve/command/v1";
        public const string ResolveMeetingRoute = "resolve";
    }
}
