namespace Quabelix.Gateway.Signalling.Mcu.WebApi
{
    /// <summary>
    /// The <see cref="McuApiController"/> class is the base class for all the controllers
    /// serving requests from the MCU.
    /// </summary>
    public abstract class McuApiController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Deriving from this class decides which controllers the service's WebApiConfig resolver
        /// will serve.
        /// </summary>
        protected McuApiController()
        {
        }
    }
}
