/*
 * Gets access tokens for a managed identity from the virtual machine's instance metadata endpoint.
 * The constructor builds an Azure.Core pipeline from the options and hands it, with a
 * ClientDiagnostics, to an ImdsManagedIdentitySource. Both token methods call that source's
 * AuthenticateAsync and differ only in the isAsync flag. Any failure except cancellation is
 * wrapped in AuthenticationFailedException.
 */
using Azure.Core.Pipeline;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Identity
{
    /// <summary>
    /// Enables authentication to Azure Active Directory using a managed identity that is available at the <i>IMDS environment endpoint</i>.
    /// </summary>
    public class ImdsManagedIdentityCredential : global::Azure.Core.TokenCredential
    {
        private readonly ManagedIdentitySource managedIdentitySource;

        /// <summary>
        /// Creates an instance of the <see cref="ImdsManagedIdentityCredential"/> class with the IMDS endpoint available in Azure Virtual Machines.
        /// </summary>
        /// <param name="clientId">The client ID of the user-assigned identity, or <c>null</c> to use the system-assigned identity.</param>
        /// <param name="options">The options used to configure the credential.</param>
        /// <param name="imdsTokenEndpointUri">The token endpoint URL. If <c>null</c> then a default IMDS token endpoint URL will be used.</param>
        public ImdsManagedIdentityCredential(
            string clientId = null,
            global::Azure.Identity.TokenCredentialOptions options = null,
            Uri imdsTokenEndpointUri = null)
        {
            // A null options argument falls back to default options, so the pipeline and
            // diagnostics below always receive an instance.
            if (options == null)
            {
                options = new global::Azure.Identity.TokenCredentialOptions();
            }
            // No per-call or per-retry policies are added, so only the policies the options
            // configure apply. The last argument is passed as the pipeline's response classifier.
            var pipeline = HttpPipelineBuilder.Build(options, Array.Empty<HttpPipelinePolicy>(), Array.Empty<HttpPipelinePolicy>(), new CredentialResponseClassifier());
            // ClientDiagnostics throws InvalidOperationException if its reflection setup fails, so
            // construction fails at this point. A null clientId and a null endpoint are passed on
            // unchanged.
            managedIdentitySource = new ImdsManagedIdentitySource(pipeline, new Core.ClientDiagnostics(options), clientId, imdsTokenEndpointUri);
        }

        /// <inheritdoc/>
        public async override ValueTask<global::Azure.Core.AccessToken> GetTokenAsync(global::Azure.Core.TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            try
            {
                return await managedIdentitySource.AuthenticateAsync(isAsync: true, requestContext, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                // Cancellation passes through unwrapped so callers can tell it apart. Every other
                // exception becomes the inner exception, and its message is prefixed; for example,
                // "timeout" becomes "ImdsManagedIdentityCredential authentication failed:
                // timeout".
                throw new global::Azure.Identity.AuthenticationFailedException("ImdsManagedIdentityCredential authentication failed: " + e.Message, e);
            }
        }

        /// <inheritdoc/>
        public override global::Azure.Core.AccessToken GetToken(global::Azure.Core.TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            try
            {
                // GetAwaiter().GetResult() blocks and rethrows the original exception rather than
                // an AggregateException. The filter below therefore sees the same exception types
                // as the async path.
                return managedIdentitySource.AuthenticateAsync(isAsync: false, requestContext, cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                throw new global::Azure.Identity.AuthenticationFailedException("ImdsManagedIdentityCredential authentication failed: " + e.Message, e);
            }
        }
    }
}
