using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Web.Util.Authentication
{
    /// <summary>
    /// This interface defines the interface for a type capable of validating X509 certificates
    /// against a provided configuration.
    /// </summary>
    public interface ICertificateValidator
    {
        /// <summary>
        /// This method will verify that the provided certificate chain correctly confirms
        /// the certificate is valid per the configured identities and policy.
        /// </summary>
        /// <param name="certificate">the X509Certificate2 containing the certificate to validate</param>
        /// <param name="chain">
        /// the X509Chain for the provided certificate
        /// </param>
        /// <param name="sslPolicyErrors">
        /// the SslPolicyErrors resulting from the attempt to build the final certificate
        /// chain
        /// </param>
        /// <returns>true if the certificate is valid; false otherwise</returns>
        bool Validate(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    }
}
