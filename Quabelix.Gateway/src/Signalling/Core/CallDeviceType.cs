/*
 * String constants for the device kind on a call: Teams conference, Teams user or external.
 */
namespace Quabelix.Gateway.Signalling.Core
{
    public static class CallDeviceType
    {
        public const string TeamsConference = "teams_conference";
        public const string TeamsUser = "teams_user";
        public const string External = "external";
    }
}
