namespace Quabelix.Gateway.Signalling.Mcu.WebApi
{
	public static class RouteConstants
	{
		public const string CallRoutePrefix = "api/calling/command/v1";
		public const string CallOnIncomingRoute = "incoming";
		public const string CallOnAckRoute = "ack";
		public const string CallOnEventsRoute = "events";

		public const string ResolveMeetingRoutePrefix = "api/resolve/command/v1";
		/// <summary>
		/// The trailing question mark makes the short-key segment optional, so a bare "resolve"
		/// also matches.
		/// </summary>
		public const string ResolveMeetingRoute = "resolve/{vtcShortKey?}";

	}
}
