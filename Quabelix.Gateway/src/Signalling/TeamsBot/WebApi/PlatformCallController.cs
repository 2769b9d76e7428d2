namespace Quabelix.Gateway.Signalling.TeamsBot.WebApi
{
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Controller for notifications relating to communications service.
    /// </summary>
    [System.Web.Http.RoutePrefix("api/calling")]
    public class PlatformCallController : GraphCallApiController
    {
        /// <summary>
        /// All parsing and validation of Graph notifications happens in this handler; the
        /// controller adds nothing.
        /// </summary>
        private readonly IGraphCallingPlatformRequestHandler requestHandler;

        public PlatformCallController(IGraphCallingPlatformRequestHandler requestHandler)
        {
            this.requestHandler = requestHandler;
        }

        // POST /api/calling - this URL must match what we give Graph service
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("")]
        public Task<HttpResponseMessage> OnIncomingRequestAsync()
        {
            // And delegate all of the work to the Bot framework
            return this.requestHandler.ProcessGraphNotificationRequestAsync(this.Request);
        }
    }
}
