/*
 * Obtains app-only access tokens from Azure AD with a client ID and secret by wrapping an MSAL
 * confidential client application. The constructor validates its inputs and builds an Azure.Core
 * HTTP pipeline from the supplied options. It hands that pipeline to MSAL as its HTTP client
 * factory, so MSAL's token requests use those options' transport and retry settings, and
 * CredentialResponseClassifier decides which responses are retried. The built application is held
 * in one readonly field and shared by both token methods, which differ only in whether they await
 * or block.
 */
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Identity;
using Microsoft.Identity.Client;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    public class ClientSecretCredential : TokenCredential
    {
        private readonly IConfidentialClientApplication clientApplication;

        public ClientSecretCredential(string tenantId, string clientId,
            string clientSecret,
            TokenCredentialOptions? options = null,
            Uri? userProvidedInstanceDiscoveryUri = null,
            bool validateAuthority = true)
        {
            // Empty strings are rejected as well as null, and both cases are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new ArgumentNullException(nameof(tenantId));
            }

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }

            if (string.IsNullOrEmpty(clientSecret))
            {
                throw new ArgumentNullException(nameof(clientSecret));
            }

            options ??= new TokenCredentialOptions();

            var pipeline = HttpPipelineBuilder.Build(options, Array.Empty<HttpPipelinePolicy>(), Array.Empty<HttpPipelinePolicy>(),
                new CredentialResponseClassifier());

            // The authority is the options' AuthorityHost combined with the tenant ID. Passing
            // validateAuthority as false turns off MSAL's authority validation for that host.
            var builder = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(options.AuthorityHost.AbsoluteUri, tenantId, validateAuthority)
                .WithHttpClientFactory(new HttpPipelineClientFactory(pipeline));

            // When no discovery URI is given, MSAL keeps its own instance discovery behaviour.
            if (userProvidedInstanceDiscoveryUri != null)
            {
                builder.WithInstanceDiscoveryMetadata(userProvidedInstanceDiscoveryUri);
            }

            clientApplication = builder.Build();
        }

        public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            try
            {
                // AcquireTokenForClient runs the client credentials flow for the requested scopes.
                // MSAL may answer from the token cache kept by this application instance before
                // making a network request.
                var authenticationResult = await clientApplication
                    .AcquireTokenForClient(requestContext.Scopes)
                    .ExecuteAsync(cancellationToken)
                    .ConfigureAwait(false);
                return new AccessToken(authenticationResult.AccessToken, authenticationResult.ExpiresOn);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new AuthenticationFailedException($"ClientSecretCredential authentication failed: {ex.Message}", ex);
            }
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            try
            {
                // Blocks the calling thread on the same asynchronous acquisition that
                // GetTokenAsync awaits.
                var authenticationResult = clientApplication
                    .AcquireTokenForClient(requestContext.Scopes)
                    .ExecuteAsync(cancellationToken)
                    .GetAwaiter().GetResult();
                return new AccessToken(authenticationResult.AccessToken, authenticationResult.ExpiresOn);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new AuthenticationFailedException($"ClientSecretCredential authentication failed: {ex.Message}", ex);
            }
        }
    }
}
