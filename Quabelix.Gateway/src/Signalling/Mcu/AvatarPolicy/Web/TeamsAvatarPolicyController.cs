/*
 * Exposes GET api/avatarpolicy/v1/avatar, which binds the query string into AvatarData and streams
 * back whatever avatar the policy service returns.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;

using Quabelix.Gateway.Core.Web;

namespace Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.Web
{
  [ApiController]
  [Route("api/avatarpolicy/v1")]
  public class TeamsAvatarPolicyController : McuApiController
  {
    public TeamsAvatarPolicyController(IAvatarPolicyService avatarPolicyService)
    {
      this.avatarPolicyService = avatarPolicyService;
    }

    [HttpGet]
    [Route("avatar")]
    public async Task<FileStreamResult> AvatarAsync([FromQuery] AvatarData avatarData)
    {
      var stream = await avatarPolicyService.GetAvatarAsync(avatarData.ParticipantAlias,
                                                      avatarData.DisplayName,
                                                      avatarData.TenantId,
                                                      avatarData.ExternalParticipantId,
                                                      avatarData.Width,
                                                      avatarData.Height).ConfigureAwait(false);

      // Every returned stream is labelled image/jpeg. FileStreamResult disposes the stream once
      // the response has been written.
      return new FileStreamResult(stream, "image/jpeg");
    }

    private readonly IAvatarPolicyService avatarPolicyService;
  }
}
