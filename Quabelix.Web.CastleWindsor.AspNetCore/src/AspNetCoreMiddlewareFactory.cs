namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using Castle.MicroKernel;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// An internal <see cref="IMiddlewareFactory"/> which uses Windsor to
    /// create and release middleware instances.
    /// </summary>
    internal sealed class AspNetCoreMiddlewareFactory : IMiddlewareFactory
    {
        private readonly IKernel kernel;
        private readonly IServiceProvider serviceProvider;

        public AspNetCoreMiddlewareFactory(IKernel kernel, IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The ASP.NET Core provider is tried first; the kernel serves only types it lacks.
        /// </summary>
        public IMiddleware Create(Type middlewareType)
        {
            try
            {
                // NOTE: Invalid opration exception denotes missing middleware
                // type in ASP.NET Core's service collection.
                return (IMiddleware)this.serviceProvider.GetRequiredService(middlewareType);
            }
            catch (InvalidOperationException)
            {
                // ReSharper disable once InvertIf

                if (this.kernel.HasComponent(middlewareType))
                {
                    // Reached only when the provider threw and the kernel has the type.
                    return (IMiddleware)this.kernel.Resolve(middlewareType);
                }

                // Rethrows the original exception when neither container knows the type.
                throw;
            }
        }

        /// <summary>
        /// Middleware from the ASP.NET Core provider also passes through here to the kernel.
        /// </summary>
        public void Release(IMiddleware middleware) => this.kernel.ReleaseComponent(middleware);
    }
}
