using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Quabelix.Util.WebApi.Logging;

namespace Quabelix.Util.WebApi.Authentication
{
	public class ClientCertificateAuthenticationOptions : AuthenticationOptions
	{
		public ClientCertificateAuthenticationOptions(ICertificateValidator validator)
			: base("X.509")
		{
			Validator = validator;
		}

		public ICertificateValidator Validator { get; }
	}

	public class ClientCertificateAuthMiddleware : AuthenticationMiddleware<ClientCertificateAuthenticationOptions>
	{
		public ClientCertificateAuthMiddleware(OwinMiddleware nextMiddleware, ClientCertificateAuthenticationOptions options)
			: base(nextMiddleware, options)
		{
		}

		protected override AuthenticationHandler<ClientCertificateAuthenticationOptions> CreateHandler()
		{
			// A new handler per request, as the base middleware requires.
			return new ClientCertificateAuthenticationHandler();
		}
	}
}
