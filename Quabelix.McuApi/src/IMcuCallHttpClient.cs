/*
 * Contract for posting one API request with a token, returning a success flag, the raw response
 * body and a typed result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.McuApi
{
    public interface IMcuCallHttpClient
    {
        Task<(bool success, string rawResponse, TResult result)> SendApiRequestAsync<TResult> (Uri resourceUri, string token, object request, CancellationToken cancellationToken);
    }
}
