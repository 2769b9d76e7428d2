/*
 * Converts between System.Net.Http messages and Azure.Core pipeline requests and responses, for
 * HttpPipelineClientFactory: the request keeps its method, URI, headers and body; the response its
 * status, reason, headers and body stream.
 */
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    internal static class HttpPipelineMessageExtensions
    {
        /// <summary>
        /// The method is async because the request body can only be read asynchronously; the body
        /// is buffered in full before the pipeline request is returned.
        /// </summary>
        public static async Task<Request> ToPipelineRequestAsync(this HttpRequestMessage request, HttpPipeline pipeline)
        {
            Request pipelineRequest = pipeline.CreateRequest();
            // RequestMethod.Parse takes the method's name as text, so "GET" on the HTTP message
            // becomes RequestMethod.Get.
            pipelineRequest.Method = RequestMethod.Parse(request.Method.Method);
            pipelineRequest.Uri.Reset(request.RequestUri);

            // Each value of a multi-valued header is added on its own under the same name, so a
            // header with two values appears twice on the pipeline request.
            foreach (var header in request.Headers)
            {
                foreach (string value in header.Value)
                {
                    pipelineRequest.Headers.Add(header.Key, value);
                }
            }

            if (request.Content != null)
            {
                pipelineRequest.Content = RequestContent.Create(await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                // Content headers such as Content-Type live on HttpContent rather than
                // request.Headers, so they are copied separately into the same pipeline header
                // collection.
                foreach (var header in request.Content.Headers)
                {
                    foreach (string value in header.Value)
                    {
                        pipelineRequest.Headers.Add(header.Key, value);
                    }
                }
            }

            return pipelineRequest;
        }

        public static HttpResponseMessage ToHttpResponseMessage(this Response response)
        {
            // When there is no content stream, an empty body is used instead, so Content is never
            // null and the fallback for content headers below can always add to it.
            var responseMessage = new HttpResponseMessage((HttpStatusCode)response.Status)
            {
                ReasonPhrase = response.ReasonPhrase,
                Content = response.ContentStream != null ? new StreamContent(response.ContentStream) : new ByteArrayContent(new byte[0])
            };

            foreach (HttpHeader header in response.Headers)
            {
                // HttpResponseHeaders refuses content headers such as Content-Length, so a false
                // result routes that header to the content's own headers instead.
                if (!responseMessage.Headers.TryAddWithoutValidation(header.Name, header.Value))
                {
                    responseMessage.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
                }
            }

            return responseMessage;
        }
    }
}
