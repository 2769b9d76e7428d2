/*
 * Builds a generic host builder whose configuration, logging, lifetime, services and Windsor
 * container all come from one IApplicationHostConfigurator. BuildHostBuilder only registers
 * callbacks; they run when the caller builds the host, with each kind run in the order registered.
 * Configuration sources and logging providers are emptied before the configurator sees them, and a
 * ServiceManager-backed hosted service is registered ahead of the configurator's own container
 * setup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;

namespace Quabelix.Extensions.Hosting
{
    public class ApplicationHostBuilderBuilder : IApplicationHostBuilderBuilder
    {
        /// <summary>
        /// Called once per BuildHostBuilder call, so each call gets its own builder unless the
        /// factory hands back a shared one.
        /// </summary>
        private readonly Func<IHostBuilder> hostBuilderFactory;

        public ApplicationHostBuilderBuilder(Func<IHostBuilder> hostBuilderFactory)
        {
            this.hostBuilderFactory = hostBuilderFactory;
        }

        public ApplicationHostBuilderBuilder()
            : this(() => new HostBuilder())
        {
        }

        public IHostBuilder BuildHostBuilder(IApplicationHostConfigurator configurator, string[] args = null)
        {
            var hostBuilder = this.hostBuilderFactory();

            _ = hostBuilder.ConfigureHostConfiguration(configurationBuilder =>
            {
                // Clearing inside the callback drops sources added by earlier callbacks on a
                // factory-supplied builder, but not the command-line source, whose callback is
                // registered later, runs later and so overrides matching keys.
                configurationBuilder.Sources.Clear();
                configurator.ConfigureHostConfiguration(configurationBuilder);
            }).ConfigureAppConfiguration((context, configurationBuilder) =>
            {
                configurationBuilder.Sources.Clear();
                configurator.ConfigureAppConfiguration(context, configurationBuilder);
            });

            if (args != null)
            {
                _ = hostBuilder.ConfigureCommandLineArgs(args);
            }

            _ = hostBuilder
                .ConfigureLogging((hostContext, loggingBuilder) =>
                {
                    _ = loggingBuilder.ClearProviders();
                    configurator.ConfigureLogging(hostContext, loggingBuilder);
                })
                .UseWindsorContainerServiceProvider()
                .ConfigureServices((hostContext, services) =>
                {
                    // A fresh lifetime builder per services callback means its configure-once
                    // limit applies to this one build.
                    var lifetimeOptionsBuilder = new HostLifetimeConfigurationBuilder(services);
                    configurator.ConfigureHostLifetime(hostContext, lifetimeOptionsBuilder);
                })
                .ConfigureContainer<Castle.Windsor.IWindsorContainer>((_, container) =>
                {
                    // This one ServiceManager is handed to the hosted service through
                    // DynamicParameters, so the singleton wraps the manager made for this
                    // container.
                    var serviceManager = new Quabelix.AppServices.ServiceManager(container);
                    container.Register(Castle.MicroKernel.Registration.Component
                        .For<IHostedService>()
                        .ImplementedBy<ServiceManagerHostedService>()
                        .DynamicParameters((__, parameters) => parameters.AddTyped(serviceManager))
                        .LifestyleSingleton()
                    );
                })
                .ConfigureServices((hostContext, services) => configurator.ConfigureServices(hostContext, services))
                .ConfigureContainer<Castle.Windsor.IWindsorContainer>((hostContext, container) => configurator.ConfigureContainer(hostContext, container))
            ;

            return hostBuilder;
        }
    }
}
