/*
 * Accepts POSTs on api/calling and hands each raw request to the platform request handler. It then
 * copies the handler's HttpResponseMessage into the ASP.NET Core response: headers, then content
 * headers, then the status code and the body as a string.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
	[Route("api/calling")]
	public class PlatformCallController : GraphCallApiController
	{
		private readonly IGraphCallingPlatformRequestHandler requestHandler;

		public PlatformCallController(IGraphCallingPlatformRequestHandler requestHandler)
		{
			this.requestHandler = requestHandler;
		}

		[HttpPost]
		[Route("")]
		public async Task<IActionResult> OnIncomingRequestAsync()
		{
			var response = await requestHandler.ProcessGraphNotificationRequestAsync(Request).ConfigureAwait(false);

			foreach (var header in response.Headers)
			{
				Response.Headers.Add(header.Key, header.Value.ToArray());
			}

			var statusCode = (int)response.StatusCode;

			// A response with no content returns only the status code, with no body.
			if (response.Content != null)
			{
				foreach (var header in response.Content.Headers)
				{
					Response.Headers.Add(header.Key, header.Value.ToArray());
				}

				var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

				return StatusCode(statusCode, body);
			}

			return StatusCode(statusCode);
		}
	}
}
