using System;

namespace Quabelix.Gateway.Config
{
    /// <summary>
    /// Registration settings for the bot; every value is required, and the constructor throws
    /// ArgumentNullException on the first null it meets.
    /// </summary>
    public sealed class BotRegistrationConfig
    {
        public BotRegistrationConfig(string botName, MsaAppCredential appCredentials, Uri enterprisePlatformPlaceCallEndpointUri, string authTokenResourceId)
        {
            this.BotName = botName ?? throw new ArgumentNullException(nameof(botName));
            this.AppCredentials = appCredentials ?? throw new ArgumentNullException(nameof(appCredentials));
            this.EnterprisePlatformPlaceCallEndpointUri = enterprisePlatformPlaceCallEndpointUri ??
                throw new ArgumentNullException(nameof(enterprisePlatformPlaceCallEndpointUri));
            this.AuthTokenResourceId = authTokenResourceId ?? throw new ArgumentNullException(nameof(authTokenResourceId));
        }

        public string BotName { get; }
        public MsaAppCredential AppCredentials { get; }
        public Uri EnterprisePlatformPlaceCallEndpointUri { get; }
        public string AuthTokenResourceId { get; }
    }
}
