namespace Quabelix.Gateway.Signalling.Mcu.WebApi
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Threading.Tasks;
    using Quabelix.Gateway.Signalling.Mcu.Protocol;

    /// <summary>
    /// Controller for handling incoming requests for incoming call control.
    /// </summary>
    [System.Web.Http.RoutePrefix("api/calling/command/v1")]
    public class CallController : McuApiController
    {
        private readonly IInternalApiHandler apiHandler;

        /// <summary>
        /// The handler arrives by constructor injection, so the resolver must be able to supply
        /// IInternalApiHandler.
        /// </summary>
        public CallController(IInternalApiHandler apiHandler)
        {
            this.apiHandler = apiHandler;
        }

        /// <summary>
        /// Handle an incoming web request to make a new call
        /// </summary>
        /// <param name="incomingData">The incoming data.</param>
        /// <returns>Response to the call.</returns>
        // POST /api/calling/command/v1/incoming
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("incoming")]
        public async Task<HttpResponseMessage> OnIncomingAsync(IncomingCallData incomingData)
        {
            // ConfigureAwait(false) skips the request context when resuming; after the await, this
            // code only builds the response from this.Request.
            var result = await this.apiHandler.IncomingCallAsync(incomingData).ConfigureAwait(false);
            // The result is always sent as JSON with status 200, whatever the Accept header says;
            // failures show up only as exceptions from the handler.
            return this.Request.CreateResponse(HttpStatusCode.OK, result, new JsonMediaTypeFormatter(), "application/json");
        }

        /// <summary>
        /// Handle a webhook ack request from quabelix.
        /// </summary>
        /// <param name="ackData">The incoming data.</param>
        /// <returns>Response to the call.</returns>
        // POST /api/calling/command/v1/ack
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("ack")]
        public HttpResponseMessage OnAck(AckData ackData)
        {
            // Ack runs synchronously and is answered with 200 and JSON, like the other endpoints
            // here.
            var result = this.apiHandler.Ack(ackData);
            return this.Request.CreateResponse(HttpStatusCode.OK, result, new JsonMediaTypeFormatter(), "application/json");
        }

        /// <summary>
        /// Handle an event request from quabelix.
        /// </summary>
        /// <param name="eventData">The incoming data.</param>
        /// <returns>Response to the call.</returns>
        // POST /api/calling/command/v1/events
        [System.Web.Http.HttpPost]
        [System.Web.Http.Route("events")]
        public HttpResponseMessage OnEvents(EventData eventData)
        {
            // Event requests are passed through whole; whatever the handler returns goes back as
            // the JSON body.
            var result = this.apiHandler.Events(eventData);
            return this.Request.CreateResponse(HttpStatusCode.OK, result, new JsonMediaTypeFormatter(), "application/json");
        }
    }
}
