/*
 * This startup filter adds a middleware that wraps each request in the scope returned by
 * AspNetCoreRequestScope.RequireScope. That middleware sits ahead of anything added by later
 * filters and by the app's own Configure. The rest of the pipeline runs inside the using block, so
 * the scope stays open for the whole request. It is disposed once the downstream pipeline
 * completes or throws.
 */
using System;
using System.Threading.Tasks;
using Castle.MicroKernel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class AspNetCoreRequestScopingStartupFilter : IStartupFilter
    {
        private readonly IKernel kernel;
        private readonly IServiceCollection serviceCollection;
        private readonly IServiceProvider serviceProvider;

        public AspNetCoreRequestScopingStartupFilter(
            IKernel kernel, IServiceCollection serviceCollection, IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            this.serviceCollection = serviceCollection;
            this.serviceProvider = serviceProvider;
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> nextFilter)
        {
            return builder =>
            {
                builder.Use(async (HttpContext context, Func<Task> next) =>
                {
                    using (AspNetCoreRequestScope.RequireScope(kernel, serviceCollection, serviceProvider))
                    {
                        // Request processed within "using" so it can be served from kernel scope.
                        await next().ConfigureAwait(false);
                    }
                });
                // Calling the next filter only after Use is what places the scoping middleware in
                // front; reversing the order would let earlier middleware run outside the scope.
                nextFilter(builder);
            };
        }
    }
}
