using System;
using System.Globalization;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Util.WebApi.Authentication;
using Quabelix.Web.AspNetCore;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Builds unstarted Kestrel hosts bound to a single endpoint, either plain HTTP or HTTPS with a
    /// certificate looked up by thumbprint.
    /// </summary>
    public class WebHostFactory : IWebHostFactory
    {
        private readonly IWebHostBuilderFactory webHostBuilderFactory;
        private readonly IX509StoreProvider certStoreProvider;

        public WebHostFactory(IWebHostBuilderFactory webHostBuilderFactory, IX509StoreProvider certStoreProvider)
        {
            this.webHostBuilderFactory = webHostBuilderFactory;
            this.certStoreProvider = certStoreProvider;
        }

        public IWebHost CreateHttpServer(IPEndPoint ipEndPoint, IStartup startup)
        {
            return CreateWebHost(ipEndPoint, null, startup);
        }

        public IWebHost CreateHttpsServer(IPEndPoint ipEndPoint, IStartup startup, string serverCertThumbprint, ICertificateValidator clientCertificateValidator = null)
        {
            // The lookup tries the local machine store first and then the current user store, so a
            // thumbprint present in both resolves to the machine copy.
            X509Certificate2 serverCert = RetrieveServerCertificateFromStore(serverCertThumbprint);
            if (serverCert == null)
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No certificate could be found with the thumbprint '{0}'", serverCertThumbprint), "serverCertThumbprint");

            HttpsConnectionAdapterOptions httpsOptions = GetBaseHttpsOptions(serverCert);

            // Configure client certificate based user authentication
            if (clientCertificateValidator != null)
            {
                // Once a validator is given, a client certificate becomes mandatory and the
                // validator's result alone decides whether the connection is accepted.
                httpsOptions.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                httpsOptions.CheckCertificateRevocation = false;
                httpsOptions.ClientCertificateValidation = (cert, chain, errors) => clientCertificateValidator.Validate(cert, chain, errors);
            }

            // The HTTPS options are captured by the lambda and only applied when Kestrel
            // configures the listener during Build.
            return CreateWebHost(ipEndPoint, listenOptions => listenOptions.UseHttps(httpsOptions), startup);
        }

        private static HttpsConnectionAdapterOptions GetBaseHttpsOptions(X509Certificate2 serverCert)
        {
            return new HttpsConnectionAdapterOptions
            {
                // Use the server TLS server certificate specified in configuration
                ServerCertificate = serverCert,

                SslProtocols = SslProtocols.None
            };
        }

        private X509Certificate2 RetrieveServerCertificateFromStore(string thumbprint)
        {
            return GetCertificateFromStoreByThumbprint(StoreLocation.LocalMachine, thumbprint)
                ?? GetCertificateFromStoreByThumbprint(StoreLocation.CurrentUser, thumbprint);
        }

        private X509Certificate2 GetCertificateFromStoreByThumbprint(StoreLocation storeLocation, string thumbprint)
        {
            // OpenExistingOnly means a missing store fails when opening instead of being created;
            // the store is disposed before the found certificate is returned.
            using (X509Store store = certStoreProvider.OpenStore(
                storeLocation,
                StoreName.My,
                OpenFlags.OpenExistingOnly))
            {
                return CertificateUtil.GetCertificateFromStore(
                    store,
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    true);
            }
        }

        private IWebHost CreateWebHost(IPEndPoint ipEndPoint, Action<ListenOptions> configureEndpoint, IStartup startup)
        {
            // Both HTTP and HTTPS creation go through here, so null arguments are rejected for
            // both kinds of server.
            if (ipEndPoint == null)
                throw new ArgumentNullException("ipEndPoint");

            if (startup == null)
                throw new ArgumentNullException("startup");

            IWebHost webHost = webHostBuilderFactory
                .CreateBuilder()
                .ConfigureKestrel(options => options.Listen(ipEndPoint, configureEndpoint ?? (_ => { })))
                .UseStartup(startup)
                .Build();

            return webHost;
        }
    }
}
