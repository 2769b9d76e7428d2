/*
 * Hosts the HTTPS server on which the MCU reaches the gateway's MCU API. The server is built from
 * the listening address and port, the configured certificate thumbprint and a client certificate
 * validator. StartAsync and StopAsync hand off to the server. Dispose disposes the server and
 * releases the validator.
 */
using System.Net;
using System.Threading.Tasks;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Core.Web;
using Quabelix.AppServices;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Util;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.Util.Authentication;

namespace Quabelix.Gateway.Signalling.Mcu
{
	public class McuAccessPointService : ThreadSafeDisposable, IService
	{
		private readonly IWebServerHost webServer;
		private readonly ICertificateValidatorFactory certificateValidatorFactory;
		private readonly ICertificateValidator clientCertValidator;

		public string ServiceName { get; } = "Mcu AccessPoint Service";

		public McuAccessPointService(
			McuConfig mcuConfig,
			IWebServerFactory webServerFactory,
			WebStartup<McuApiController> webStartup,
			IX509ChainEngineFactory certificateChainEngineFactory,
			ICertificateValidatorFactory certificateValidatorFactory)
		{
			this.certificateValidatorFactory = certificateValidatorFactory;

			var certAuthConfig = new CertAuthConfig(
				mcuConfig.McuFqdns,
				mcuConfig.EnableCertAuth,
				mcuConfig.VerifyCertUsage,
				mcuConfig.CheckCertificateRevocation);
			var clientCertChainEngine = certificateChainEngineFactory.CreateCertificateChainEngine(true);

			// The final true marks this validator as the one that checks client certificates
			// presented by the MCU. It uses the same four settings that CallingService uses for
			// its server validator.
			this.clientCertValidator = certificateValidatorFactory.Create(certAuthConfig, clientCertChainEngine, true);
			this.webServer = webServerFactory.CreateHttpsServer(
				new IPEndPoint(mcuConfig.LocalListeningIpAddress, mcuConfig.LocalHttpsPort),
				webStartup,
				mcuConfig.CertificateThumbprint,
				this.clientCertValidator);
		}

		public Task InitAsync()
		{
			return Task.CompletedTask;
		}

		public async Task StartAsync()
		{
			await this.webServer.StartAsync().ConfigureAwait(false);
		}

		public async Task StopAsync()
		{
			await this.webServer.StopAsync().ConfigureAwait(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.webServer.Dispose();
				this.certificateValidatorFactory.Release(this.clientCertValidator);
			}
		}
	}
}
