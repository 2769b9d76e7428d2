using Microsoft.Owin.Hosting;
using Owin;
using Quabelix.Util.WebApi.Authentication;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http;

namespace Quabelix.Util.WebApi
{
    public interface ISimpleWebApiServerFactory
    {
        ISimpleWebApiServer Create(HttpConfiguration httpConfig, string scheme, int port);
        ISimpleWebApiServer Create(HttpConfiguration httpConfig, string scheme, int port, string path);
        void Release(ISimpleWebApiServer simpleWebApiServer);
    }

    public interface ISimpleWebApiServer : IDisposable
    {
        void Start();
        void Stop();
        void ValidateClientCertificates(ICertificateValidator validator);
    }

    [ExcludeFromCodeCoverage]
    public class SimpleWebApiServer : ThreadSafeDisposable, ISimpleWebApiServer
    {
        private readonly StartOptions startOptions = new StartOptions();
        private readonly HttpConfiguration httpConfig;
        private ICertificateValidator validator;
        private IDisposable httpServer;

        public SimpleWebApiServer(HttpConfiguration httpConfig, string scheme, int port)
        {
            this.httpConfig = httpConfig;
            // The "+" host binds the listener to every host name on the given port.
            startOptions.Urls.Add(new UriBuilder(scheme, "+", port).ToString());
        }

        public SimpleWebApiServer(HttpConfiguration httpConfig, string scheme, int port, string path)
        {
            this.httpConfig = httpConfig;
            startOptions.Urls.Add(new UriBuilder(scheme, "+", port, path).ToString());
        }

        public void ValidateClientCertificates(ICertificateValidator validator)
        {
            this.validator = validator;
        }

        public void Start()
        {
            // Middleware runs in registration order, so certificate authentication must be added
            // before Web API to apply to its requests.
            httpServer = WebApp.Start(startOptions, appBuilder =>
            {
                // The validator is read when Start runs, so ValidateClientCertificates must be
                // called before Start to take effect.
                if (validator != null)
                {
                    var authOptions = new ClientCertificateAuthenticationOptions(validator);
                    appBuilder.Use<ClientCertificateAuthMiddleware>(authOptions);
                }
                appBuilder.UseWebApi(httpConfig);
            });
        }

        public void Stop()
        {
            // Stop is idempotent: a second call, or a call before Start, does nothing.
            if (httpServer != null)
            {
                httpServer.Dispose();
                // Clearing the field lets Start be called again after Stop.
                httpServer = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing while running stops the listener; the field is left as is.
                httpServer?.Dispose();
            }
        }
    }
}
