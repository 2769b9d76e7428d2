/*
 * Base type for the calling API controllers; the Windsor installer registers every subclass.
 */
using Microsoft.AspNetCore.Mvc;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
	public abstract class GraphCallApiController : ControllerBase
	{
		protected GraphCallApiController()
		{
		}
	}
}
