using System;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Immutable settings for one client. Every value is required, and an empty app id is rejected.
	/// </summary>
	public sealed class GraphCallClientConfig
	{
		public GraphCallClientConfig(Guid appId, string appName, Uri notificationCallbackUrl, Uri placeCallEndpointUrl)
		{
			if (appId == Guid.Empty)
				throw new ArgumentNullException(nameof(appId));

			this.AppId = appId;
			this.AppName = appName ?? throw new ArgumentNullException(nameof(appName));
			this.NotificationCallbackUrl = notificationCallbackUrl ?? throw new ArgumentNullException(nameof(notificationCallbackUrl));
			// Used as the service base URL for placing calls.
			this.PlaceCallEndpointUrl = placeCallEndpointUrl ?? throw new ArgumentNullException(nameof(placeCallEndpointUrl));
		}

		public Guid AppId { get; }
		public string AppName { get; }
		public Uri NotificationCallbackUrl { get; }
		public Uri PlaceCallEndpointUrl { get; }
	}
}
