/*
 * Declares a single asynchronous contract that obtains an MSIToken for a given resource and client
 * id.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Quabelix.TeamsConnectorAutoScale
{
    public interface IConnectorAPIAuth
    {
        /// <summary>
        /// The caller supplies the logger and HttpClient that each implementation works with.
        /// </summary>
        Task<MSIToken> AuthenticateAsync(string resource, string clientid, ILogger logger, HttpClient client);
    }
}
