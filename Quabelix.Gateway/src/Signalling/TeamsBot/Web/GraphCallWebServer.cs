/*
 * Hosts the HTTPS endpoint that receives Graph calling notifications. It binds to a local address
 * and port, but builds its callback URL from a separate public FQDN and port. The web startup is
 * configured with logging, a redactor and the correlation middleware before the factory creates
 * the server from it. StartAsync and StopAsync pass through to that server, and Dispose releases
 * it.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Quabelix.Logging;
using Quabelix.Util;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.Util.Logging;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
	public class GraphCallWebServer : ThreadSafeDisposable, IGraphCallWebServer
	{
		private readonly string listeningIpAddress;
		private readonly int listeningPort;
		private readonly string publicFqdn;
		private readonly int publicPort;
		private readonly IWebServerHost webServer;

		public GraphCallWebServer(
			IPAddress listeningIpAddress,
			int listeningPort,
			string publicFqdn,
			int publicPort,
			string serverCertThumbprint,
			WebStartup<GraphCallApiController> webStartup,
			IWebServerFactory webServerFactory,
			ILogger logger)
		{
			this.listeningIpAddress = listeningIpAddress.ToString();
			this.listeningPort = listeningPort;
			this.publicFqdn = publicFqdn;
			this.publicPort = publicPort;

			Logger = logger;

			// UseMiddleware with a type that implements IMiddleware resolves it from the service
			// container for each request, so the AddSingleton registration is needed for the
			// Configure step to work.
			webStartup
				.ConfigureLogging(GetType().Namespace ?? string.Empty, new LoggingRedactor(LoggingRedactor.FindAuthHeader))
				.ConfigureServices(services =>
				{
					services.AddSingleton<RequestResponseCorrelationMiddleware>();
				})
				.Configure(app =>
				{
					app.UseMiddleware<RequestResponseCorrelationMiddleware>();
				});

			// The certificate is chosen by thumbprint, which the factory receives unchanged.
			webServer = webServerFactory.CreateHttpsServer(new IPEndPoint(listeningIpAddress, listeningPort), webStartup, serverCertThumbprint);
			// The callback uses the public host and port, not the listening endpoint, and its path
			// matches PlatformCallController's "api/calling" route.
			CallControlNotificationCallbackUrl = new UriBuilder("https", publicFqdn, publicPort, "api/calling").Uri;
		}

		public Uri CallControlNotificationCallbackUrl { get; }

		private ILogger Logger { get; }

		public async Task StartAsync()
		{
			await webServer.StartAsync().ConfigureAwait(false);

			Logger.Info("Serving HTTP requests on {0}:{1} ({2}:{3})...", publicFqdn, publicPort, listeningIpAddress, listeningPort);
		}

		public Task StopAsync()
		{
			return webServer.StopAsync();
		}

		/// <summary>
		/// The server is disposed only on an explicit dispose, not from a finalizer; it is not
		/// stopped first here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				webServer.Dispose();
			}
		}
	}
}
