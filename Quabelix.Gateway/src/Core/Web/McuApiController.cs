/*
 * Empty abstract base that adds nothing to ASP.NET Core's ControllerBase.
 */
using Microsoft.AspNetCore.Mvc;

namespace Quabelix.Gateway.Core.Web
{
    public abstract class McuApiController : ControllerBase
    {
        protected McuApiController()
        { }
    }
}
