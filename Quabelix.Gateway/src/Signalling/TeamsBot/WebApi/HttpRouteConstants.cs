namespace Quabelix.Gateway.Signalling.TeamsBot.WebApi
{
	public static class HttpRouteConstants
	{
		public const string CallSignalingRoutePrefix = "api/calling";

		/// <summary>
		/// An empty route maps incoming requests to the prefix itself.
		/// </summary>
		public const string OnIncomingRequestRoute = "";
	}
}
