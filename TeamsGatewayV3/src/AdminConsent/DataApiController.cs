using Quabelix.Gateway.Config;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace TeamsGatewayV3.AdminConsent
{
    [RoutePrefix("")]
    public class DataApiController : AdminConsentApiController
    {
        readonly BotRegistrationConfig botRegistrationConfig;

        public DataApiController(BotRegistrationConfig botRegistrationConfig)
        {
            this.botRegistrationConfig = botRegistrationConfig;
        }

        [HttpGet]
        [Route("ids")]
        public HttpResponseMessage GetApplicationIds()
        {
            // Both identifiers come from the bot registration config and are sent as strings.
            var clientIdGuest = botRegistrationConfig.DefaultAppCredentials.MicrosoftAppId.ToString();
            var clientIdTrusted = botRegistrationConfig.TrustedAppCredentials.MicrosoftAppId.ToString();

            var result = new ApplicationIdsResult(clientIdGuest, clientIdTrusted);
            // The JSON formatter is passed explicitly, so the reply is JSON whatever the client's
            // Accept header asks for.
            return Request.CreateResponse(HttpStatusCode.OK, result, new JsonMediaTypeFormatter(), "application/json");
        }
    }
}
