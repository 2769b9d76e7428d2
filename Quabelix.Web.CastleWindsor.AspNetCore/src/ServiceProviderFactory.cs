// ReSharper disable once CheckNamespace
namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using Castle.MicroKernel;
    using JetBrains.Annotations;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc.Controllers;
    using Microsoft.AspNetCore.Mvc.ViewComponents;
    using Microsoft.Extensions.DependencyInjection;

    public interface IServiceProviderFactory
    {
        ServiceProvider BuildServiceProvider(IServiceCollection services);
    }

    /// <summary>Registered in the container by <see
    /// cref="AspNetCoreFacility"/>.</summary>
    internal class ServiceProviderFactory : IServiceProviderFactory
    {
        private readonly IKernel kernel;

        public ServiceProviderFactory(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>Build an <see cref="IServiceProvider"/> from the contents of the <see
        /// cref="IServiceCollection"/>.</summary>
        /// <param name="services">A <see cref="IServiceCollection"/> containing service
        /// descriptors.</param>
        [NotNull, ItemNotNull]
        public ServiceProvider BuildServiceProvider(IServiceCollection services)
        {
            // ASP.NET Core uses IMiddlewareFactory when constructing the per-request middleware
            // pipeline and IControllerActivator when resolving the controller. They are registered
            // here using Windsor as underlying kernel; a startup filter opens the request scope.

            services.AddTransient<IMiddlewareFactory>(serviceProvider => new AspNetCoreMiddlewareFactory(this.kernel, serviceProvider));

            // The startup filter captures the same service collection, which the resolver later
            // searches to decide what the provider can supply.
            services.AddSingleton<IStartupFilter>(serviceProvider => new AspNetCoreRequestScopingStartupFilter(this.kernel, services, serviceProvider));

            // These singletons replace the framework activators, so controllers and view
            // components come from the kernel.
            services.AddSingleton<IControllerActivator>(new AspNetCoreControllerActivator(this.kernel));
            services.AddSingleton<IViewComponentActivator>(new AspNetCoreViewComponentActivator(this.kernel));

            // Scope validation is off, so scoped services can be resolved from the root provider
            // without throwing.
            return services.BuildServiceProvider(validateScopes: false);
        }
    }
}
