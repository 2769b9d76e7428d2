/*
 * Makes web server hosts on Kestrel: the caller's delegate configures the builder (endpoints,
 * startup), the host is built at once and started and stopped through the returned wrapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;

namespace Quabelix.Web.AspNetCore
{
    public class KestrelWebServerHostFactory : IWebServerHostFactory
    {
        public IWebServerHost CreateHost(Func<IWebHostBuilder, IWebHostBuilder> configure)
        {
            if (configure == null)
            {
                throw new ArgumentNullException(nameof(configure));
            }

            return new WebServerHost(configure(new WebHostBuilder().UseKestrel()).Build());
        }

        private sealed class WebServerHost : IWebServerHost
        {
            private readonly IWebHost webHost;

            public WebServerHost(IWebHost webHost)
            {
                this.webHost = webHost;
            }

            public Task StartAsync(CancellationToken cancellationToken = default)
            {
                return webHost.StartAsync(cancellationToken);
            }

            public Task StopAsync(CancellationToken cancellationToken = default)
            {
                return webHost.StopAsync(cancellationToken);
            }

            public void Dispose()
            {
                webHost.Dispose();
            }
        }
    }
}
