/*
 * Answers GET api/resolve/command/v1/resolve by passing the tenant id and VTC short key to the
 * request handler and returning its ResolveResult as JSON.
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
  [Route("api/resolve/command/v1")]
  [Produces("application/json")]
  public class ResolveMeetingController : McuApiController
  {
    private readonly IIncomingMcuApiHttpRequestHandler requestHandler;

    public ResolveMeetingController(IIncomingMcuApiHttpRequestHandler requestHandler)
    {
      this.requestHandler = requestHandler;
    }

    /// <summary>
    /// Both parameters are simple types, so they bind from the query string and arrive as null when
    /// absent.
    /// </summary>
    [HttpGet]
    [Route("resolve")]
    public async Task<OkObjectResult> OnResolveAsync(string tenantId, string vtcShortKey)
    {
      ResolveResult result = await requestHandler.ResolveAsync(tenantId, vtcShortKey).ConfigureAwait(false);
      return Ok(result);
    }
  }
}
