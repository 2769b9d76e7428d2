/*
 * Cross-wires the Windsor kernel into ASP.NET Core's service collection. It registers
 * kernel-backed replacements for the middleware factory, the controller activator and the view
 * component activator, plus a startup filter that opens a kernel scope per request.
 * ConfigureServices must run before the service provider is built, because registrations added
 * afterwards are not seen.
 */
using Castle.MicroKernel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class AspNetCoreCrossWireServiceConfigurator : IServiceConfigurator
    {
        private readonly IKernel kernel;

        public AspNetCoreCrossWireServiceConfigurator(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddTransient<IMiddlewareFactory>(
                serviceProvider => new AspNetCoreMiddlewareFactory(kernel, serviceProvider));
            // The collection itself is captured so the filter can still read the app's
            // registrations after the provider exists.
            services.AddSingleton<IStartupFilter>(
                serviceProvider => new AspNetCoreRequestScopingStartupFilter(kernel, services, serviceProvider));
            services.AddSingleton<IControllerActivator>(
                new AspNetCoreControllerActivator(kernel));
            services.AddSingleton<IViewComponentActivator>(
                new AspNetCoreViewComponentActivator(kernel));
        }
    }
}
