/*
 * Receives MCU calling commands on three POST routes under api/calling/command/v1. Each route
 * forwards its body to the shared request handler and returns the handler's result as JSON with
 * status 200.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using Quabelix.Gateway.Core.Web;
using Quabelix.McuApi;
using Quabelix.McuApi.Protocol;

namespace Quabelix.Gateway.Signalling.Mcu.Web
{
  [ApiController]
  [Route("api/calling/command/v1")]
  [Produces("application/json")]
  public class CallController : McuApiController
  {
    private readonly IIncomingMcuApiHttpRequestHandler requestHandler;

    public CallController(IIncomingMcuApiHttpRequestHandler requestHandler)
    {
      this.requestHandler = requestHandler;
    }

    [HttpPost]
    [Route("incoming")]
    public async Task<OkObjectResult> OnIncomingAsync(IncomingCallData incomingData)
    {
      // Only the incoming-call route awaits the handler; ack and events are handled synchronously.
      CallingResult<IncomingCallResult> result = await requestHandler.IncomingCallAsync(incomingData).ConfigureAwait(false);
      return Ok(result);
    }


    [HttpPost]
    [Route("ack")]
    public OkObjectResult OnAck(AckData ackData)
    {
      // The HTTP status is 200 whatever the result holds; the outcome travels only in the body.
      CallingResult<object> result = requestHandler.Ack(ackData);
      return Ok(result);
    }

    [HttpPost]
    [Route("events")]
    public OkObjectResult OnEvents(EventData eventData)
    {
      CallingResult<object> result = requestHandler.Events(eventData);
      return Ok(result);
    }
  }
}
