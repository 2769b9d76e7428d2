/*
 * Fetches a managed identity's access token from the instance metadata (IMDS) token endpoint:
 * GET <endpoint>?api-version=2018-02-01&resource=<resource>[&client_id=<id>] with the header
 * Metadata: true. The resource is the requested scope without its "/.default" suffix. The answer
 * is JSON with access_token and expires_on (seconds since 1970).
 */
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    /// <summary>
    /// Each call sends one request to the endpoint; this class keeps no token between calls.
    /// </summary>
    internal class ImdsManagedIdentitySource : ManagedIdentitySource
    {
        // The token endpoint of the instance metadata service in Azure virtual machines; used when
        // no endpoint is configured.
        public static readonly Uri DefaultImdsTokenEndpointUri = new Uri("http://169.254.169.254/metadata/identity/oauth2/token");

        private const string ImdsApiVersion = "2018-02-01";
        private const string DefaultScopeSuffix = "/.default";

        private readonly HttpPipeline pipeline;
        private readonly Core.ClientDiagnostics clientDiagnostics;
        /// <summary>
        /// A null or empty value leaves client_id out of the query, so the request names no
        /// particular identity.
        /// </summary>
        private readonly string clientId;
        private readonly Uri endpoint;

        public ImdsManagedIdentitySource(HttpPipeline pipeline, Core.ClientDiagnostics clientDiagnostics, string clientId, Uri imdsTokenEndpointUri)
        {
            this.pipeline = pipeline;
            this.clientDiagnostics = clientDiagnostics;
            this.clientId = clientId;
            // A null endpoint falls back to the default token endpoint.
            endpoint = imdsTokenEndpointUri ?? DefaultImdsTokenEndpointUri;
        }

        /// <summary>
        /// isAsync picks between the async and blocking calls. When it is false, no await runs, so
        /// the ValueTask has already completed when it is returned.
        /// </summary>
        public override async ValueTask<AccessToken> AuthenticateAsync(bool isAsync, TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // Disposing the message also releases its response, so the body has to be parsed
            // inside this block.
            using (HttpMessage message = pipeline.CreateMessage())
            {
                Request request = message.Request;
                request.Method = RequestMethod.Get;
                request.Headers.Add("Metadata", "true");
                request.Uri.Reset(endpoint);
                request.Uri.AppendQuery("api-version", ImdsApiVersion);
                // ScopesToResource throws before anything is sent unless exactly one scope is
                // given.
                request.Uri.AppendQuery("resource", ScopesToResource(requestContext.Scopes));
                if (!string.IsNullOrEmpty(clientId))
                {
                    request.Uri.AppendQuery("client_id", clientId);
                }

                if (isAsync)
                {
                    await pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    pipeline.Send(message, cancellationToken);
                }

                Response response = message.Response;
                // Any status other than 200, including other 2xx codes, becomes a
                // RequestFailedException that clientDiagnostics builds from the response.
                if (response.Status != 200)
                {
                    throw isAsync
                        ? await clientDiagnostics.CreateRequestFailedExceptionAsync(response).ConfigureAwait(false)
                        : clientDiagnostics.CreateRequestFailedException(response);
                }

                using (JsonDocument json = isAsync
                    ? await JsonDocument.ParseAsync(response.ContentStream, default, cancellationToken).ConfigureAwait(false)
                    : JsonDocument.Parse(response.ContentStream))
                {
                    string accessToken = json.RootElement.GetProperty("access_token").GetString();
                    // expires_on is read as a JSON string. GetString throws if the property is a
                    // JSON number, and long.Parse uses the invariant culture to read the digits.
                    string expiresOn = json.RootElement.GetProperty("expires_on").GetString();
                    return new AccessToken(accessToken, DateTimeOffset.FromUnixTimeSeconds(long.Parse(expiresOn, CultureInfo.InvariantCulture)));
                }
            }
        }

        private static string ScopesToResource(string[] scopes)
        {
            if (scopes.Length != 1)
            {
                throw new ArgumentException("Managed identity authentication takes exactly one scope.", nameof(scopes));
            }

            string scope = scopes[0];
            return scope.EndsWith(DefaultScopeSuffix, StringComparison.Ordinal) ? scope.Substring(0, scope.Length - DefaultScopeSuffix.Length) : scope;
        }
    }
}
