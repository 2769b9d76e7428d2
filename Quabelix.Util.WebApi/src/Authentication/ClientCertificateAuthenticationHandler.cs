using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Quabelix.Util.WebApi.Logging;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Quabelix.Util.WebApi.Authentication
{
    public class ClientCertificateAuthenticationHandler : AuthenticationHandler<ClientCertificateAuthenticationOptions>
    {
        /// <summary>
        /// OWIN environment key where the host places the client certificate presented on the TLS
        /// connection.
        /// </summary>
        private readonly string owinClientCertKey = "ssl.ClientCertificate";

        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            // Validation runs on a thread-pool thread so the request thread is not blocked.
            var isValid = await Task.Run(() => ValidateCertificate()).ConfigureAwait(false);
            if (isValid)
            {
                var authProperties = new AuthenticationProperties();
                var claimsIdentity = new ClaimsIdentity(Options.AuthenticationType);
                var ticket = new AuthenticationTicket(claimsIdentity, authProperties);
                return ticket;
            }
            // A null ticket leaves the request unauthenticated; rejection is left to later
            // authorization.
            return null;
        }

        private bool ValidateCertificate()
        {
            // The certificate is owned by the host, so validators must not dispose it; it may
            // be null when no certificate was sent.
            var owinClientCert = Context.Get<X509Certificate2>(owinClientCertKey);
            return Options.Validator.Validate(owinClientCert);
        }
    }
}
