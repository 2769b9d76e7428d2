/*
 * Callbacks through which an application supplies its host setup; ApplicationHostBuilderBuilder
 * calls each one on every build, passing configuration builders and a logging builder already
 * emptied.
 */
using Castle.Windsor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Quabelix.Extensions.Hosting
{
    public interface IApplicationHostConfigurator
    {
        void ConfigureHostConfiguration(IConfigurationBuilder configBuilder);
        void ConfigureAppConfiguration(HostBuilderContext hostContext, IConfigurationBuilder configBuilder);
        void ConfigureLogging(HostBuilderContext hostContext, ILoggingBuilder loggingBuilder);
        /// <summary>
        /// Receives a builder that allows one lifetime choice per build; the configurator need not
        /// call it.
        /// </summary>
        void ConfigureHostLifetime(HostBuilderContext hostContext, IHostLifetimeConfigurationBuilder lifetimeBuilder);
        void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services);
        void ConfigureContainer(HostBuilderContext hostContext, IWindsorContainer container);
    }
}
