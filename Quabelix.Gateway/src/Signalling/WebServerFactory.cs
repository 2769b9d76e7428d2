/*
 * Builds web server hosts that listen on one IP endpoint, either plain HTTP or HTTPS. For HTTPS
 * the server certificate is found by thumbprint, first in the LocalMachine personal store and then
 * in the CurrentUser one. If neither store has it, an ArgumentException is thrown before any host
 * is built. A client certificate validator, when given, makes clients present a certificate and
 * lets the validator decide. Both paths pass through CreateWebServerHost, which checks the
 * arguments and gives the injected host factory a builder callback that sets up Kestrel and the
 * startup.
 */
using System;
using System.Globalization;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Web.AspNetCore;
using IStartup = Quabelix.Web.AspNetCore.IStartup;
using Quabelix.Web.Util.Authentication;

namespace Quabelix.Gateway.Signalling
{
    public class WebServerFactory : IWebServerFactory
    {
        private readonly IWebServerHostFactory webServerHostFactory;

        private readonly IX509StoreProvider certStoreProvider;

        public WebServerFactory(
            IWebServerHostFactory webServerHostFactory,
            IX509StoreProvider certStoreProvider)
        {
            this.webServerHostFactory = webServerHostFactory;
            this.certStoreProvider = certStoreProvider;
        }

        public IWebServerHost CreateHttpServer(IPEndPoint ipEndPoint, IStartup startup)
        {
            return CreateWebServerHost(ipEndPoint, null, startup);
        }

        public IWebServerHost CreateHttpsServer(IPEndPoint ipEndPoint, IStartup startup, string serverCertThumbprint, ICertificateValidator clientCertificateValidator = null)
        {
            // The lookup happens here, before any host exists, so a wrong thumbprint fails at once
            // instead of when the server starts.
            var serverCert = RetrieveServerCertificateFromStore(serverCertThumbprint);
            if (serverCert == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No certificate could be found with the thumbprint '{0}'", serverCertThumbprint), "serverCertThumbprint");
            }

            var httpsOptions = GetBaseHttpsOptions(serverCert);

            if (clientCertificateValidator != null)
            {
                // With a validator, a connection without a client certificate is refused; without
                // one, httpsOptions keeps Kestrel's default client certificate mode.
                httpsOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                httpsOptions.CheckCertificateRevocation = false;
                // Revocation checking is turned off above, so the validator's Validate method
                // alone decides whether a client certificate is accepted.
                httpsOptions.ClientCertificateValidation = clientCertificateValidator.Validate;
            }

            return CreateWebServerHost(ipEndPoint, listenOptions => ListenOptionsHttpsExtensions.UseHttps(listenOptions, httpsOptions), startup);
        }

        private static HttpsConnectionAdapterOptions GetBaseHttpsOptions(X509Certificate2 serverCert)
        {
            // SslProtocols.None lets the operating system choose the allowed TLS versions instead
            // of fixing them here.
            return new HttpsConnectionAdapterOptions
            {
                ServerCertificate = serverCert,
                SslProtocols = SslProtocols.None
            };
        }
        
        private X509Certificate2 RetrieveServerCertificateFromStore(string thumbprint)
        {
            // The CurrentUser store is searched only when the LocalMachine search returns null.
            return GetCertificateFromStoreByThumbprint(StoreLocation.LocalMachine, thumbprint) ??
                   GetCertificateFromStoreByThumbprint(StoreLocation.CurrentUser, thumbprint);
        }

        private X509Certificate2 GetCertificateFromStoreByThumbprint(StoreLocation storeLocation, string thumbprint)
        {
            // OpenExistingOnly stops a missing store from being created, and the using block
            // disposes the store once the lookup returns.
            using (var store = certStoreProvider.OpenStore(storeLocation, StoreName.My, OpenFlags.OpenExistingOnly))
            {
                return CertificateUtil.GetCertificateFromStore(store, X509FindType.FindByThumbprint, thumbprint, true, null);
            }
        }

        private IWebServerHost CreateWebServerHost(IPEndPoint ipEndPoint, Action<ListenOptions> configureEndpoint, IStartup startup)
        {
            // Both factory methods end here, so these null checks cover HTTP and HTTPS hosts
            // alike.
            if (ipEndPoint == null)
            {
                throw new ArgumentNullException(nameof(ipEndPoint));
            }
            if (startup == null)
            {
                throw new ArgumentNullException(nameof(startup));
            }

            return webServerHostFactory.CreateHost(webHostBuilder =>
                webHostBuilder
                    .ConfigureKestrel(options => options.Listen(ipEndPoint, configureEndpoint ?? (_ => { })))
                    .UseStartup(startup));
        }
    }
}
