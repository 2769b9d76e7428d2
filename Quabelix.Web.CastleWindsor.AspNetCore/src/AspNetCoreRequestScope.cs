namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Threading;
    using Castle.MicroKernel;
    using Castle.MicroKernel.Lifestyle;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// One per request, linking the ambient async flow to both a provider scope and a kernel scope.
    /// </summary>
    internal sealed class AspNetCoreRequestScope : IDisposable
    {
        /// <summary>
        /// AsyncLocal flows the Guid across awaits, so continuations of one request find the same
        /// scope.
        /// </summary>
        private static readonly AsyncLocal<Guid> AsyncLocal = new AsyncLocal<Guid>();

        private static readonly ConcurrentDictionary<Guid, AspNetCoreRequestScope> ScopeMap =
            new ConcurrentDictionary<Guid, AspNetCoreRequestScope>();

        private readonly Guid scopeGuid;
        private readonly IKernel kernel;
        private readonly IDisposable serviceScope;
        private readonly IDisposable kernelScope;
        private readonly IServiceProvider rootServiceProvider;

        private AspNetCoreRequestScope(IKernel kernel, IServiceCollection serviceCollection, IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            ServiceCollection = serviceCollection;
            this.rootServiceProvider = serviceProvider;
            this.scopeGuid = Guid.NewGuid();

            // Registered before creating the inner scopes so Dispose can undo a partial
            // construction.
            var added = ScopeMap.TryAdd(this.scopeGuid, this);
            Debug.Assert(added, "added");

            AsyncLocal.Value = this.scopeGuid;

            // If either scope fails, the map entry and any scope already made are released before
            // rethrowing.
            try
            {
                var providerScope = serviceProvider.CreateScope();
                this.serviceScope  = providerScope;
                ServiceProvider = providerScope.ServiceProvider;
                this.kernelScope = kernel.RequireScope();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        public IServiceCollection ServiceCollection { get; }
        public IServiceProvider ServiceProvider { get; }

        public static AspNetCoreRequestScope GetCurrentScope()
        {
            // With no scope set, the Guid is default and the lookup finds nothing, giving null.
            var guid = AsyncLocal.Value;
            ScopeMap.TryGetValue(guid, out var scope);
            return scope;
        }

        /// <summary>
        /// Returns a new scope if there is no current scope; otherwise
        /// returns <c>null</c>.
        /// </summary>
        public static AspNetCoreRequestScope RequireScope(IKernel kernel, IServiceCollection serviceCollection, IServiceProvider serviceProvider)
        {
            var scope = GetCurrentScope();
            if (scope == null)
            {
                return new AspNetCoreRequestScope(kernel, serviceCollection, serviceProvider);
            }

            // A nested call must pass the same objects as the outer scope.
            Debug.Assert(ReferenceEquals(kernel, scope.kernel), "ReferenceEquals(kernel, scope.kernel)");
            Debug.Assert(ReferenceEquals(serviceCollection, scope.ServiceCollection), "ReferenceEquals(serviceCollection, scope.ServiceCollection)");
            Debug.Assert(ReferenceEquals(serviceProvider, scope.rootServiceProvider), "ReferenceEquals(serviceProvider, scope.rootServiceProvider)");
            // Returning null lets the caller's using block skip disposal, so only the outer call
            // ends the scope.
            return null;
        }

        public void Dispose()
        {
            var skipped = ScopeMap.TryRemove(this.scopeGuid, out _);
            Debug.Assert(skipped, "removed");

            // The kernel scope is disposed first, reverse of creation; either may be null after a
            // failed constructor.
            this.kernelScope?.Dispose();
            this.serviceScope?.Dispose();
        }
    }
}
