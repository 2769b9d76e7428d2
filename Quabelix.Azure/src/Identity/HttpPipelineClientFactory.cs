/*
 * Routes the sign-in library's HTTP calls through an Azure.Core HttpPipeline. GetHttpClient
 * returns an HttpClient whose handler turns each HttpRequestMessage into a pipeline request, sends
 * it through the pipeline, and turns the Response back into an HttpResponseMessage. Every client
 * returned shares the one pipeline passed to the constructor.
 */
using Azure.Core.Pipeline;
using Microsoft.Identity.Client;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    /// <summary>
    /// Used to create <see cref="HttpClient"/> instances from <see cref="HttpPipeline"/>.
    /// </summary>
    public class HttpPipelineClientFactory : IMsalHttpClientFactory
    {
        private readonly HttpPipeline httpPipeline;

        public HttpPipelineClientFactory(HttpPipeline httpPipeline)
        {
            this.httpPipeline = httpPipeline;
        }

        public HttpClient GetHttpClient()
        {
            // Each call builds a new client and handler around the same pipeline. This HttpClient
            // constructor disposes the handler along with the client.
            return new HttpClient(new PipelineHttpMessageHandler(httpPipeline));
        }

        /// <summary>
        /// Wrapper for <see cref="HttpPipeline"/>. Use policies from options and the Azure.Core HTTP stack.
        /// </summary>
        private class PipelineHttpMessageHandler : HttpMessageHandler
        {
            private readonly HttpPipeline httpPipeline;

            public PipelineHttpMessageHandler(HttpPipeline httpPipeline)
            {
                this.httpPipeline = httpPipeline;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The conversion needs the pipeline, so the request is built against the same
                // pipeline that sends it.
                var pipelineRequest = await request.ToPipelineRequestAsync(httpPipeline).ConfigureAwait(false);
                // The caller's cancellation token is passed into the pipeline send.
                var azureResponse = await httpPipeline.SendRequestAsync(pipelineRequest, cancellationToken).ConfigureAwait(false);
                return azureResponse.ToHttpResponseMessage();
            }
        }
    }
}
