/*
 * Base for Blob service authentication variants, recording which method each uses;
 * BlobServiceClientFactory branches on the concrete subtype.
 */
namespace Quabelix.Azure.Storage
{
    public abstract class BlobServiceAuthentication
    {
        protected BlobServiceAuthentication(BlobServiceAuthenticationMethod authenticationMethod)
        {
            AuthenticationMethod = authenticationMethod;
        }

        public BlobServiceAuthenticationMethod AuthenticationMethod { get; }
    }
}
