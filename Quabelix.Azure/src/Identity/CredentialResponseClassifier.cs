using Azure.Core;
using Azure.Core.Pipeline;

namespace Quabelix.Azure.Identity
{
    public class CredentialResponseClassifier : ResponseClassifier
    {
        public override bool IsRetriableResponse(HttpMessage message)
            // Some authenticators return 404 when identity is not ready and should be retried
            // (e.g. Azure App Service MSI endpoint when container is initializing)
            => base.IsRetriableResponse(message) || message.Response.Status == 404;
    }
}
