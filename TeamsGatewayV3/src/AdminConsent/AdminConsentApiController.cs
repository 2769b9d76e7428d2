using System.Web.Http;

namespace TeamsGatewayV3.AdminConsent
{
    /// <summary>
    /// Base type for this site's controllers; the type resolver registers only its subclasses.
    /// </summary>
    [RoutePrefix("")]
    public abstract class AdminConsentApiController : ApiController
    {
    }
}
