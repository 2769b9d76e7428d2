using Quabelix.Gateway.Signalling.Mcu;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.Mcu
{
    /// <summary>
    /// Convenience overloads that throw away one element of the three-part result from the client.
    /// </summary>
    public static class IApiCallHttpClientExtensions
    {
        /// <summary>
        /// Untyped form: keeps only the raw response text, with the body deserialised as object and
        /// ignored.
        /// </summary>
        public static async Task<(bool success, string rawResponse)> SendApiRequestAsync(
            this IApiCallHttpClient apiCallHttpClient,
            Uri resourceUri, 
            string token, 
            object request = null,
            CancellationToken cancellationToken = default
        )
        {
            (bool success, string rawResponse, _) = await apiCallHttpClient.SendApiRequestAsync<object>(
                resourceUri,
                token,
                request,
                cancellationToken
            ).ConfigureAwait(false);
            return (success, rawResponse);
        }

        /// <summary>
        /// Typed form: keeps only the deserialised result and drops the raw text.
        /// </summary>
        public static async Task<(bool success, TResult result)> SendApiRequestAsync<TResult>(
            this IApiCallHttpClient apiCallHttpClient,
            Uri resourceUri, 
            string token, 
            object request = null,
            CancellationToken cancellationToken = default
        )
        {
            (bool success, _, TResult result) = await apiCallHttpClient.SendApiRequestAsync<TResult>(
                resourceUri,
                token,
                request,
                cancellationToken
            ).ConfigureAwait(false);
            return (success, result);
        }
    }
}
