/*
 * Carries a correlation id from each incoming request to its response in a Scenario-Id header. The
 * id is read before the rest of the pipeline runs and written when the response starts.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
	public class RequestResponseCorrelationMiddleware : IMiddleware
	{
		public async Task InvokeAsync(
			HttpContext context,
			RequestDelegate next)
		{
			var scenarioId = GetScenarioIdFromRequestHeaders(context.Request.Headers);

			// Set as the response starts: once next has written a body, the headers are sent and can't change.
			context.Response.OnStarting(() =>
			{
				SetScenarioIdOnResponseHeaders(context.Response.Headers, scenarioId);
				return Task.CompletedTask;
			});

			await next.Invoke(context).ConfigureAwait(false);
		}

		/// <summary>
		/// If the request gave no usable id, no header is added.
		/// </summary>
		private static void SetScenarioIdOnResponseHeaders(IHeaderDictionary headers, string? scenarioId)
		{
			if (scenarioId != null)
			{
				headers["Scenario-Id"] = scenarioId;
			}
		}

		/// <summary>
		/// Scenario-Id takes precedence over X-Microsoft-Skype-Chain-ID. Only the first value of a
		/// header is used, and it must parse as a Guid, otherwise the next header is tried. The
		/// result is re-emitted in Guid's default lowercase hyphenated form, so "{0A1B...}" in the
		/// request comes back as "0a1b...".
		/// </summary>
		private static string? GetScenarioIdFromRequestHeaders(IHeaderDictionary headers)
		{
			string? scenarioId = null;

			if
			(
				headers.TryGetValue("Scenario-Id", out StringValues value)
				&& Guid.TryParse(value.FirstOrDefault(), out Guid scenarioIdGuid)
			)
			{
				scenarioId = scenarioIdGuid.ToString();
			}
			else if
			(
				headers.TryGetValue("X-Microsoft-Skype-Chain-ID", out value)
				&& Guid.TryParse(value.FirstOrDefault(), out Guid chainIdGuid)
			)
			{
				scenarioId = chainIdGuid.ToString();
			}

			return scenarioId;
		}
	}
}
