/*
 * Handles an incoming Graph notification HTTP request asynchronously and returns an
 * HttpResponseMessage.
 */
using Microsoft.AspNetCore.Http;

using System.Net.Http;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface IGraphCallingPlatformRequestHandler
    {
        Task<HttpResponseMessage> ProcessGraphNotificationRequestAsync(HttpRequest graphNotificationRequest);
    }
}
