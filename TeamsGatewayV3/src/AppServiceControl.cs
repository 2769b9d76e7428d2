/*
 * Runs the gateway as a Topshelf service by wrapping a .NET generic host whose components come
 * from a Castle Windsor container. Start builds an ApplicationHostConfigurator from the fixed list
 * of service types and the shared logging factories, and gives it to the injected builder to get
 * an IHostBuilder. It then builds the host, installs the fault policy resolved from it, and starts
 * it. Stop stops and disposes that host and flushes logs. If stopping ends in cancellation, Stop
 * hands the failure to the fault policy. The configurator supplies configuration sources, logging,
 * the host lifetime, service registrations and the Windsor installers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using Castle.Windsor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using Quabelix.CrashReport;
using Quabelix.Events;
using Quabelix.Extensions.Hosting;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Topshelf;
using Topshelf.Runtime;
using ILogger = Quabelix.Logging.ILogger;
using LogLevel = NLog.LogLevel;

namespace TeamsGatewayV3
{
    public class AppServiceControl : ServiceControl
    {
        /// <summary>
        /// Null until Start builds it; Stop checks for null, so a stop before a successful build
        /// only flushes logs.
        /// </summary>
        private IHost host;
        private readonly HostSettings hostSettings;
        private readonly LogFactory nlogLogFactory;
        private readonly IApplicationHostBuilderBuilder applicationHostBuilderBuilder;
        private readonly Type appFaultPolicyImplType;
        private readonly Quabelix.Logging.ILoggerFactory loggerFactory;

        /// <summary>
        /// Service types handed to ServiceWindsorInstaller in ConfigureContainer; every
        /// configurator that Start creates shares this one instance.
        /// </summary>
        private readonly IReadOnlyList<Type> appServices = new List<Type>
        {
            typeof(Config.AppConfigurationService),
            typeof(PmxMediaService),
            typeof(MediaProtocolPairRegistrationService),
            typeof(Quabelix.Gateway.Media.Teams.TeamsMediaPlatformService),
            typeof(Quabelix.Gateway.Signalling.TeamsBot.GraphCallingPlatformService),
            typeof(Quabelix.Gateway.Signalling.HealthProbe.HealthProbeService),
            typeof(Quabelix.Gateway.Signalling.GatewayCallControl),
            typeof(Quabelix.Gateway.Signalling.Mcu.CallingService),
            typeof(Quabelix.Gateway.Signalling.ProtocolPairRegistrationService),
            typeof(Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.AvatarPolicyService),
            typeof(Quabelix.Gateway.Signalling.Mcu.McuAccessPointService),
            typeof(EventsManagerService)
        };

        public AppServiceControl(
            HostSettings hostSettings,
            LogFactory nlogLogFactory,
            IApplicationHostBuilderBuilder applicationHostBuilderBuilder,
            Type appFaultPolicyImplType)
        {
            this.hostSettings = hostSettings;
            this.nlogLogFactory = nlogLogFactory;
            this.applicationHostBuilderBuilder = applicationHostBuilderBuilder;
            this.appFaultPolicyImplType = appFaultPolicyImplType;

            // Checked after the fields are set but before any logger exists; a null type also
            // fails here, because IsAssignableFrom returns false for null.
            if (!typeof(IApplicationFaultPolicy).IsAssignableFrom(appFaultPolicyImplType))
            {
                throw new ArgumentException("Invalid application fault policy", nameof(appFaultPolicyImplType));
            }

            // Wraps the same NLog factory that ConfigureLogging later hands to
            // Microsoft.Extensions.Logging, so both logging paths write through one NLog
            // configuration.
            loggerFactory = new Quabelix.Logging.NLog.LoggerFactory(nlogLogFactory);
            Logger = loggerFactory.Create(typeof(AppServiceControl));
            Logger.Info("Initialized {0}", hostSettings.DisplayName);
        }

        private ILogger Logger { get; }

        public bool Start(HostControl hostControl)
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(typeof(AppServiceControl).Assembly.Location);
            Logger
                .Info()
                .Message("Starting {0}", hostSettings.DisplayName)
                .Add("ProductVersion", fileVersionInfo.ProductVersion)
                .Add("FileVersion", fileVersionInfo.FileVersion)
                .Write();

            Logger.Info("Building .NET host builder...");

            var configurator = new ApplicationHostConfigurator(
                appServices,
                nlogLogFactory,
                loggerFactory,
                appFaultPolicyImplType
            );

            // What the host contains is decided through the configurator's callbacks; how they are
            // applied is up to the IApplicationHostBuilderBuilder implementation.
            IHostBuilder hostBuilder = applicationHostBuilderBuilder.BuildHostBuilder(configurator);

            Logger.Info("Building .NET host...");
            host = hostBuilder.Build();
            Logger.Info(".NET host built!");

            // Resolved and installed after Build but before Start, so the process-wide exception
            // handlers are in place before any hosted service runs; it is the singleton registered
            // in ConfigureServices with appFaultPolicyImplType.
            var appFaultPolicy = host.Services.GetRequiredService<IApplicationFaultPolicy>();
            appFaultPolicy.Install();

            Logger.Info("Starting .NET host...");
            host.Start();
            Logger.Info("Host started!");

            // Exceptions from building, installing or starting propagate to Topshelf rather than
            // producing a false return.
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            Logger.Info("Stopping {0}", hostSettings.DisplayName);

            if (host != null)
            {
                // Resolved before stopping so it is at hand in the catch block.
                var appFaultPolicy = host.Services.GetRequiredService<IApplicationFaultPolicy>();

                Logger.Info("Stopping .NET host...");
                try
                {
                    // The token passed never cancels, so the time stopping may take is bounded by
                    // the host's own ShutdownTimeout, set to three minutes in ConfigureServices.
                    host.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException exception)
                {
                    Logger
                        .Warn()
                        .Message("Timed out while attempting to stop .NET host")
                        .Exception(exception)
                        .Write();

                    // With ApplicationFaultPolicy this dumps the exception, shuts NLog down and
                    // ends the process with FailFast, so the return below is reached only with a
                    // policy that returns.
                    appFaultPolicy.HandleFatalException("Timed out while attempting to stop .NET host", exception);

                    return false;
                }

                Logger.Info(".NET Host stopped!");

                Logger.Info("Disposing .NET host...");
                host.Dispose();
                Logger.Info(".NET Host disposed!");
            }

            // Flushes through the global LogManager for up to 60 seconds; also reached when Start
            // never built a host.
            LogManager.Flush(TimeSpan.FromSeconds(60));

            return true;
        }

        /// <summary>
        /// Answers the host builder's configuration callbacks using the service list, logging
        /// factories and fault policy type that AppServiceControl passes in.
        /// </summary>
        private class ApplicationHostConfigurator : IApplicationHostConfigurator
        {
            private readonly IReadOnlyList<Type> appServices;
            private readonly LogFactory nlogLogFactory;
            private readonly Quabelix.Logging.ILoggerFactory loggerFactory;
            private readonly Type appFaultPolicyImplType;

            public ApplicationHostConfigurator(
                IReadOnlyList<Type> appServices,
                LogFactory nlogLogFactory,
                Quabelix.Logging.ILoggerFactory loggerFactory,
                Type appFaultPolicyImplType
            )
            {
                this.appServices = appServices;
                this.nlogLogFactory = nlogLogFactory;
                this.loggerFactory = loggerFactory;
                this.appFaultPolicyImplType = appFaultPolicyImplType;
                Logger = loggerFactory.Create(typeof(ApplicationHostConfigurator));
            }

            private ILogger Logger { get; }

            public void ConfigureHostConfiguration(IConfigurationBuilder configBuilder)
            {
                // Only variables starting with DOTNET_ feed host configuration, with the prefix
                // removed; for example DOTNET_ENVIRONMENT=Staging sets the environment name that
                // picks appsettings.Staging.json below.
                configBuilder.AddEnvironmentVariables(prefix: "DOTNET_");
            }

            public void ConfigureAppConfiguration(HostBuilderContext hostContext, IConfigurationBuilder configBuilder)
            {
                var hostEnvironment = hostContext.HostingEnvironment;

                // Later sources override earlier ones: plain environment variables beat both JSON
                // files, and the environment-specific file beats appsettings.json. Missing files
                // are skipped because both are optional.
                configBuilder
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"appsettings.{hostEnvironment.EnvironmentName}.json", optional: true,
                        reloadOnChange: true)
                    .AddEnvironmentVariables();
            }

            public void ConfigureLogging(HostBuilderContext hostContext, ILoggingBuilder loggingBuilder)
            {
                // Routes Microsoft.Extensions.Logging output, including the host's own messages,
                // into the same NLog factory used by the custom loggers.
                loggingBuilder.AddNLog(_ => nlogLogFactory);
            }

            public void ConfigureHostLifetime(HostBuilderContext hostContext,
                IHostLifetimeConfigurationBuilder lifetimeBuilder)
            {
                // Replaces the default lifetime with HostLifetime; leaving SuppressStatusMessages
                // false makes it log the application started and stopping events.
                lifetimeBuilder.UseLifetime<HostLifetime, HostLifetimeOptions>(options =>
                {
                    options.SuppressStatusMessages = false; // Control logging hooks
                });
            }

            public void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services)
            {
                services.Configure<HostOptions>(option =>
                {
                    option.ShutdownTimeout = TimeSpan.FromMinutes(3);
                });

                services.AddSingleton<IExceptionDumper, FileSystemExceptionDumper>(
                    _ =>
                    {
                        // Read from the classic app.config appSettings through
                        // System.Configuration, not from the configuration sources built above; a
                        // missing key yields null.
                        string crashDir = System.Configuration.ConfigurationManager.AppSettings["CrashDir"];
                        return new FileSystemExceptionDumper(crashDir, Logger);
                    });

                // This singleton is resolved by Start to install handlers and by Stop to escalate
                // a failed shutdown.
                services.AddSingleton(typeof(IApplicationFaultPolicy), appFaultPolicyImplType);
            }

            public void ConfigureContainer(HostBuilderContext hostContext, IWindsorContainer container)
            {
                // With allowEmptyCollections set to true, components that take arrays or
                // collections of a service receive every registered implementation, or an empty
                // collection when there are none.
                container.Kernel.Resolver.AddSubResolver(new Castle.MicroKernel.Resolvers.SpecializedResolvers.CollectionResolver(container.Kernel, true));

                // Added before the installers run because WindsorInstaller registers
                // IMediaPlatformFactory with AsFactory, which relies on this facility.
                container.AddFacility<Castle.Facilities.TypedFactory.TypedFactoryFacility>();
                container.AddFacility<Quabelix.Web.AspNetCore.CastleWindsor.AspNetCoreFacility>();

                // Each installer registers its own part of the application into this single
                // container; ServiceWindsorInstaller receives the appServices list from
                // AppServiceControl.
                container.Install(
                    new Quabelix.Logging.CastleWindsor.LoggingFacilityInstaller(loggerFactory),
                    new ServiceWindsorInstaller(appServices),
                    new WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.HealthProbe.WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.Mcu.WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.TeamsBot.WindsorInstaller(),
                    new Quabelix.Gateway.Media.Pmx.WindsorInstaller(),
                    new Quabelix.Gateway.Media.Teams.WindsorInstaller(),
                    new Quabelix.CrashReport.WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.WindsorInstaller(),
                    new Quabelix.Events.WindsorInstaller()
                );

                Logger.Info("Initialized container");
            }
        }
    }
}
