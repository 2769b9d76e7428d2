/*
 * Creates middleware for ASP.NET Core, trying the framework's service provider first and falling
 * back to the Windsor kernel for types that only the kernel registers. Release hands every
 * instance back to the kernel.
 */
using System;
using Castle.MicroKernel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class AspNetCoreMiddlewareFactory : IMiddlewareFactory
    {
        private readonly IKernel kernel;
        private readonly IServiceProvider serviceProvider;

        public AspNetCoreMiddlewareFactory(IKernel kernel, IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            this.serviceProvider = serviceProvider;
        }

        public IMiddleware Create(Type middlewareType)
        {
            // GetRequiredService throws InvalidOperationException when the provider has no
            // registration for the type, and that exception is the signal to try the kernel
            // instead.
            try
            {
                return (IMiddleware)serviceProvider.GetRequiredService(middlewareType);
            }
            catch (InvalidOperationException)
            {
                if (kernel.HasComponent(middlewareType))
                {
                    return (IMiddleware)kernel.Resolve(middlewareType);
                }
                // A bare throw rethrows the provider's original exception with its stack intact
                // when the kernel has no component either.
                throw;
            }
        }

        public void Release(IMiddleware middleware)
        {
            kernel.ReleaseComponent(middleware);
        }
    }
}
