using Newtonsoft.Json;

namespace Quabelix.TeamsConnectorAutoScale
{
    // A managed identity token, as the App Service token endpoint (MSI_ENDPOINT) answers it.
    public class MSIToken
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }
}
