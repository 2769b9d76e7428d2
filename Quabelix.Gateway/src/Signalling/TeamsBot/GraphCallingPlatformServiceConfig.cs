/*
 * Holds validated settings for hosting a web API and reaching a calling platform endpoint. The
 * constructor checks the required values before it assigns any property, and it throws
 * ArgumentNullException on the first one that fails. A finished instance therefore never has a
 * null or empty required string, or a null address, URI or credential. The listening address is
 * kept internally as text and rebuilt as an IPAddress on each read.
 */
using System;
using System.Net;
using Quabelix.Gateway.Config;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public sealed class GraphCallingPlatformServiceConfig
    {
        public GraphCallingPlatformServiceConfig(string webApiPublicFqdn, int webApiPublicPort, IPAddress webApiListeningIpAddress, int webApiListeningPort, string webApiCertificateThumbprint,
            Uri callingPlatformEndpointUri, string callingPlatformEndpointAuthTokenResourceId, string appDisplayName, MsaAppCredential appCredentials)
        {
            // Empty strings are refused as well as null ones, and both cases raise
            // ArgumentNullException rather than ArgumentException.
            if (string.IsNullOrEmpty(webApiPublicFqdn))
            {
                throw new ArgumentNullException(nameof(webApiPublicFqdn));
            }

            if (string.IsNullOrEmpty(webApiCertificateThumbprint))
            {
                throw new ArgumentNullException(nameof(webApiCertificateThumbprint));
            }

            if (string.IsNullOrEmpty(callingPlatformEndpointAuthTokenResourceId))
            {
                throw new ArgumentNullException(nameof(callingPlatformEndpointAuthTokenResourceId));
            }

            if (string.IsNullOrEmpty(appDisplayName))
            {
                throw new ArgumentNullException(nameof(appDisplayName));
            }

            this.WebApiPublicFqdn = webApiPublicFqdn;
            // Port numbers are stored as given, and no range is checked, so zero or negative
            // values are accepted.
            this.WebApiPublicPort = webApiPublicPort;
            // A null address throws here, only after the four string checks above have passed, and
            // any properties already assigned are lost with the unfinished instance.
            this.webApiListeningIpAddress = (webApiListeningIpAddress?.ToString()) ?? throw new ArgumentNullException(nameof(webApiListeningIpAddress));
            this.WebApiListeningPort = webApiListeningPort;
            this.WebApiCertificateThumbprint = webApiCertificateThumbprint;
            this.CallingPlatformEndpointUri = callingPlatformEndpointUri ?? throw new ArgumentNullException(nameof(callingPlatformEndpointUri));
            this.CallingPlatformEndpointAuthTokenResourceId = callingPlatformEndpointAuthTokenResourceId;
            this.AppDisplayName = appDisplayName;
            this.AppCredentials = appCredentials ?? throw new ArgumentNullException(nameof(appCredentials));
        }

        public string WebApiPublicFqdn { get; }

        public int WebApiPublicPort { get; }

        /// <summary>
        /// Each read parses the stored string again, so every caller gets a new IPAddress that is
        /// equal in value to the one passed in.
        /// </summary>
        public IPAddress WebApiListeningIpAddress => IPAddress.Parse(this.webApiListeningIpAddress);

        public int WebApiListeningPort { get; }

        public string WebApiCertificateThumbprint { get; }

        public Uri CallingPlatformEndpointUri { get; }

        public string CallingPlatformEndpointAuthTokenResourceId { get; }

        public string AppDisplayName { get; }

        public MsaAppCredential AppCredentials { get; }

        private readonly string webApiListeningIpAddress;
    }
}
