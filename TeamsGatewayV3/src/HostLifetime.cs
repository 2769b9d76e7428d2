/*
 * Custom IHostLifetime that logs its own start and stop. Unless status messages are suppressed, it
 * also logs the application started and stopping events. It registers no console or signal
 * handlers, so the host ends only when something stops it, such as AppServiceControl.Stop.
 * WaitForStartAsync makes the registrations and Dispose releases them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Quabelix.Logging;

namespace TeamsGatewayV3
{
    public sealed class HostLifetime : IHostLifetime, IDisposable
    {
        private CancellationTokenRegistration applicationStartedRegistration;
        private CancellationTokenRegistration applicationStoppingRegistration;

        public HostLifetime(
            IOptions<HostLifetimeOptions> options,
            IHostEnvironment hostEnvironment,
            IHostApplicationLifetime applicationLifetime)
            : this(options, hostEnvironment, applicationLifetime, new NullLoggerFactory())
        {
        }

        public HostLifetime(
            IOptions<HostLifetimeOptions> options,
            IHostEnvironment hostEnvironment,
            IHostApplicationLifetime applicationLifetime,
            Quabelix.Logging.ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
                throw new ArgumentNullException(nameof(loggerFactory));

            // options.Value is checked too, so an options wrapper holding null is rejected.
            if (options?.Value is null)
                throw new ArgumentNullException(nameof(options));

            Options = options.Value;
            HostEnvironment = hostEnvironment ?? throw new ArgumentNullException(nameof(hostEnvironment));
            ApplicationLifetime =
                applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
            // Uses the category name of the framework's console lifetime, so log filters written
            // for that category also apply here.
            Logger = loggerFactory.Create("Microsoft.Hosting.Lifetime");
        }

        private HostLifetimeOptions Options { get; }

        private IHostEnvironment HostEnvironment { get; }

        private IHostApplicationLifetime ApplicationLifetime { get; }

        private ILogger Logger { get; }

        public void Dispose()
        {
            applicationStartedRegistration.Dispose();
            applicationStoppingRegistration.Dispose();
        }

        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Starting .NET host lifetime...");

            if (!Options.SuppressStatusMessages)
            {
                // Passing this as state lets the lambdas reach the instance without capturing it.
                // With SuppressStatusMessages true the registrations stay default, and disposing
                // them does nothing.
                applicationStartedRegistration =
                    ApplicationLifetime.ApplicationStarted.Register(state => ((HostLifetime) state).OnApplicationStarted(),
                        this);
                applicationStoppingRegistration =
                    ApplicationLifetime.ApplicationStopping.Register(state => ((HostLifetime) state).OnApplicationStopping(),
                        this);
            }

            // Completes at once, so the host's start does not wait on this lifetime.
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Stopping .NET host lifetime...");
            // Nothing to release here; the callback registrations are released in Dispose.
            return Task.CompletedTask;
        }

        private void OnApplicationStarted()
        {
            Logger
                .Info()
                .Message("Application started.")
                .Add("HostingEnvironment", HostEnvironment.EnvironmentName)
                .Add("ContentRoot", HostEnvironment.ContentRootPath)
                .Write();
        }

        private void OnApplicationStopping()
        {
            Logger.Info("Application is shutting down...");
        }
    }
}
