// ReSharper disable once CheckNamespace
namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using System.Threading.Tasks;
    using Castle.MicroKernel;
    using JetBrains.Annotations;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;

    internal sealed class AspNetCoreRequestScopingStartupFilter : IStartupFilter
    {
        private readonly IKernel kernel;
        private readonly IServiceCollection serviceCollection;
        private readonly IServiceProvider serviceProvider;

        public AspNetCoreRequestScopingStartupFilter(IKernel kernel, IServiceCollection serviceCollection, IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            this.serviceCollection = serviceCollection;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The scope middleware is added before the rest of the pipeline, so every later middleware
        /// and controller runs inside it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> nextFilter) => builder =>
        {
            builder.Use(async (context, next) =>
            {
                // RequireScope returns null when a scope is already open, and using on null does
                // nothing.
                using (AspNetCoreRequestScope.RequireScope(this.kernel, this.serviceCollection, this.serviceProvider))
                {
                    await next().ConfigureAwait(false);
                }
            });

            nextFilter(builder);
        };
    }
}
