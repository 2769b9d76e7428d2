/*
 * Adapts a ServiceManager to the generic host's hosted-service contract, so host start and stop
 * drive starting all application services and stopping and disposing them. A logger is optional;
 * without one, messages go to NullLogger.Instance.
 */
using Microsoft.Extensions.Hosting;
using Quabelix.AppServices;
using Quabelix.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Extensions.Hosting
{
    public class ServiceManagerHostedService : IHostedService
    {
        private readonly ServiceManager serviceManager;

        public ServiceManagerHostedService(ServiceManager serviceManager, ILogger logger)
        {
            this.serviceManager = serviceManager;
            this.Logger = logger;
        }

        public ServiceManagerHostedService(ServiceManager serviceManager)
            : this(serviceManager, NullLogger.Instance)
        {
        }

        private ILogger Logger { get; }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                await this.serviceManager.StartAllServicesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stop failures are logged as fatal and rethrown so the host still sees them; the
            // closing info message is written only when stopping finished without an exception.
            this.Logger.Info("Stopping all application services...");

            try
            {
                await this.serviceManager.StopAndDisposeAllServicesAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception e)
            {
                this.Logger.Fatal(e, "Failed to stop application services");
                throw;
            }

            this.Logger.Info("All application services should now have been stopped!");
        }
    }
}
