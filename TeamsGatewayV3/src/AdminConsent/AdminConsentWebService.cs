using Microsoft.Owin;
using Quabelix.Gateway.Service;
using Quabelix.Util;
using System.Threading.Tasks;

namespace TeamsGatewayV3.AdminConsent
{
    public sealed class AdminConsentWebService : ThreadSafeDisposable, IService
    {
        readonly IWebApiServerFactory webApiServerFactory;
        readonly IWebApiServer webApiServer;

        public AdminConsentWebService(AdminConsentWebServiceConfig adminConsentWebServiceConfig, IWebApiServerFactory webApiServerFactory)
        {
            this.webApiServerFactory = webApiServerFactory;
            webApiServer = webApiServerFactory.Create(adminConsentWebServiceConfig.Port, "adminconsent", @".\adminconsentweb\static", new PathString("/static"));
        }

        public string ServiceName => "Admin Consent Web Page Service";

        #region Service functions
        public Task StartAsync()
        {
            webApiServer.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            webApiServer.Stop();
            return Task.CompletedTask;
        }
        #endregion

        #region ThreadSafeDisposable functions
        /// <summary>
        /// The server is handed back to the factory that made it instead of being disposed here, so
        /// the factory controls its lifetime.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                webApiServerFactory.Release(webApiServer);
            }
        }
        #endregion
    }
}
