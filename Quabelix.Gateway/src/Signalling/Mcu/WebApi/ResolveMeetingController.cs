namespace Quabelix.Gateway.Signalling.Mcu.WebApi
{
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Threading.Tasks;
    using Quabelix.Gateway.Signalling.Mcu.Protocol;

    /// <summary>
    /// Controller for handling GET requests for resolving a conference.
    /// </summary>
    [System.Web.Http.RoutePrefix("api/resolve/command/v1")]
    public class ResolveMeetingController : McuApiController
    {
        private readonly IInternalApiHandler apiHandler;

        /// <summary>
        /// The <see cref="ResolveMeetingController"/> requires API handler to
        /// communicate with the call handling.
        /// </summary>
        public ResolveMeetingController(IInternalApiHandler apiHandler)
        {
            // ResolveAsync is the only handler call this controller makes.
            this.apiHandler = apiHandler;
        }

        /// <summary>
        /// Handle an GET request. This is the start of the process in
        /// in which a target is called based upon the data in the request.
        /// </summary>
        /// <returns>Response to the GET request.</returns>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("resolve/{vtcShortKey?}")]
        public async Task<HttpResponseMessage> OnResolveAsync(string tenantId, string vtcShortKey)
        {
            // tenantId is bound from the query string and vtcShortKey is an optional route
            // segment, so either one may be null.
            var result = await this.apiHandler.ResolveAsync(tenantId, vtcShortKey).ConfigureAwait(false);
            return this.Request.CreateResponse(HttpStatusCode.OK, result, new JsonMediaTypeFormatter(), "application/json");
        }
    }
}
