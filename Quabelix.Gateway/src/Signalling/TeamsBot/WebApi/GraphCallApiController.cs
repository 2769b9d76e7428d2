namespace Quabelix.Gateway.Signalling.TeamsBot.WebApi
{
    /// <summary>
    /// Web API controller for handling notifications for Platform Call API.
    /// </summary>
    public abstract class GraphCallApiController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Abstract base for the Graph notification controllers, with a protected constructor so
        /// only subclasses can be created.
        /// </summary>
        protected GraphCallApiController()
        {
        }
    }
}
