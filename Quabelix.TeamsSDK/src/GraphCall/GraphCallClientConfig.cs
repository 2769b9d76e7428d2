/*
 * Holds the fixed settings an application needs for Graph calling: its app id, its name, and the
 * notification callback and call-placement URIs. The constructor rejects an empty app id and any
 * null argument, so each property is set once and is never null.
 */
using System;

namespace Quabelix.TeamsSDK.GraphCall
{
    public sealed class GraphCallClientConfig
    {
        public GraphCallClientConfig(Guid appId, string appName, Uri notificationCallbackUrl, Uri placeCallEndpointUrl)
        {
            // An empty Guid is reported as ArgumentNullException, not ArgumentException.
            if (appId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(appId));
            }

            AppId = appId;
            AppName = appName ?? throw new ArgumentNullException(nameof(appName));
            NotificationCallbackUrl = notificationCallbackUrl ?? throw new ArgumentNullException(nameof(notificationCallbackUrl));
            PlaceCallEndpointUrl = placeCallEndpointUrl ?? throw new ArgumentNullException(nameof(placeCallEndpointUrl));
        }

        public Guid AppId { get; }

        public string AppName { get; }

        public Uri NotificationCallbackUrl { get; }

        public Uri PlaceCallEndpointUrl { get; }
    }
}
