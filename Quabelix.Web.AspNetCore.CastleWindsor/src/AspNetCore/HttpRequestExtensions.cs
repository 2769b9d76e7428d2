using System;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Quabelix.Web.AspNetCore
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// The request as an <see cref="HttpRequestMessage"/>: its method, absolute URL, headers (the
        /// content headers on the content) and body. The body is read from the request's stream, so the
        /// message is good for as long as the request is.
        /// </summary>
        public static HttpRequestMessage ToHttpRequestMessage(this HttpRequest request)
        {
            var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(request.GetEncodedUrl()))
            {
                Content = new StreamContent(request.Body),
            };

            foreach (var header in request.Headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, (string[])header.Value))
                {
                    message.Content.Headers.TryAddWithoutValidation(header.Key, (string[])header.Value);
                }
            }

            return message;
        }
    }
}
