/*
 * Fluent builder for an ASP.NET Core startup whose MVC controllers are limited to types assignable
 * to TControllerBase. The public methods only store delegates and logging settings and return
 * this, so they must run before the host calls the explicit IStartup methods. Calling a setter
 * again replaces the value stored earlier. The host calls ConfigureServices, which registers
 * routing, optional logging middleware, MVC with the controller filter, the injected configurators
 * and then the custom delegate. It then calls Configure, which builds the pipeline: logging
 * middleware, then the custom delegate, then MVC.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Quabelix.Logging;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.AspNetCore.Util.Middleware;
using Quabelix.Web.Util.Logging;

namespace Quabelix.Gateway.Signalling
{
    public sealed class WebStartup<TControllerBase> : IStartup
        where TControllerBase : ControllerBase
    {
        private readonly IServiceConfigurator[] serviceConfigurators;

        private readonly ILoggerFactory loggerFactory;

        private Action<IServiceCollection> configureServicesDelegate;

        private Action<ApplicationPartManager> configurePartManagerDelegate;

        private Action<IApplicationBuilder> configureDelegate;

        /// <summary>
        /// Null or empty turns off both logging middlewares, in service registration and in the
        /// pipeline alike.
        /// </summary>
        private string loggerBaseName;

        private ILoggingRedactor loggingRedactor;

        public WebStartup(IServiceConfigurator[] serviceConfigurators, ILoggerFactory loggerFactory)
        {
            this.serviceConfigurators = serviceConfigurators;
            this.loggerFactory = loggerFactory;
        }

        public WebStartup<TControllerBase> ConfigureServices(Action<IServiceCollection> configureAction)
        {
            configureServicesDelegate = configureAction;
            return this;
        }

        public WebStartup<TControllerBase> ConfigureApplicationPartManager(Action<ApplicationPartManager> configureAction)
        {
            configurePartManagerDelegate = configureAction;
            return this;
        }

        // If you pass a loggerBaseName, you might also want to configure the middleware in your own Configure step.
        // Since the default Configure might add other middleware at the beginning of the chain.
        public WebStartup<TControllerBase> ConfigureLogging(string loggerBaseName, ILoggingRedactor loggingRedactor = null)
        {
            this.loggerBaseName = loggerBaseName;
            this.loggingRedactor = loggingRedactor;
            return this;
        }

        // If you pass a logger, you might also want to configure the middleware in your own Configure step.
        // Since the default Configure might add other middleware at the beginning of the chain.
        public WebStartup<TControllerBase> ConfigureLogging(ILogger logger, ILoggingRedactor loggingRedactor = null)
        {
            // Only the logger's Name is kept, so this behaves the same as passing that name to the
            // other overload.
            return ConfigureLogging(logger.Name, loggingRedactor);
        }

        public WebStartup<TControllerBase> Configure(Action<IApplicationBuilder> configureAction)
        {
            configureDelegate = configureAction;
            return this;
        }

        void IStartup.ConfigureServices(IServiceCollection services)
        {
            // Generated URLs come out lowercase; this does not affect how incoming routes are
            // matched.
            services.AddRouting(options => options.LowercaseUrls = true);

            if (!string.IsNullOrEmpty(loggerBaseName))
            {
                services.AddSingleton(serviceProvider =>
                {
                    // Logger names extend the base name, so a base of "Gateway.Web" gives
                    // "Gateway.Web.ExceptionLogger" here and "Gateway.Web.HttpLogger" below.
                    var exceptionLogger = loggerFactory.Create(string.Join(".", loggerBaseName, "ExceptionLogger"));
                    return new ExceptionLogger(exceptionLogger);
                });
                services.AddSingleton(serviceProvider =>
                {
                    var httpLogger = loggerFactory.Create(string.Join(".", loggerBaseName, "HttpLogger"));
                    // With no redactor supplied, a default LoggingRedactor is created.
                    return new HttpLogger(httpLogger, loggingRedactor ?? new LoggingRedactor());
                });
            }

            services.AddMvc()
                .SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_2_1)
                .ConfigureApplicationPartManager(partManager =>
                {
                    // The existing controller feature provider is wrapped, so only controllers
                    // that pass the IsAssignableFrom check against TControllerBase are discovered.
                    partManager.ReplaceFeatureProvider(new FilteredControllerFeatureProvider(
                        partManager.GetFeatureProvider<ControllerFeature>(), typeof(TControllerBase).IsAssignableFrom));
                    // The custom part manager delegate runs after the filter is installed, so it
                    // sees and can adjust the filtered setup.
                    configurePartManagerDelegate?.Invoke(partManager);
                });
            // Injected configurators run before the custom delegate, so the delegate's
            // registrations come last.
            foreach (var serviceConfigurator in serviceConfigurators)
            {
                serviceConfigurator.ConfigureServices(services);
            }
            configureServicesDelegate?.Invoke(services);
        }

        void IStartup.Configure(IApplicationBuilder app)
        {
            if (!string.IsNullOrEmpty(loggerBaseName))
            {
                // Middleware runs in the order it is added, so the exception logger wraps the HTTP
                // logger and everything after it.
                app.UseMiddleware<ExceptionLogger>();
                app.UseMiddleware<HttpLogger>();
            }
            // Middleware added by the custom delegate sits between the logging middleware and MVC.
            configureDelegate?.Invoke(app);
            // MVC is added last, so it handles whatever reaches the end of the pipeline.
            app.UseMvc();
        }
    }
}
