/*
 * Keeps one ambient request scope per async flow and pairs a DI service scope with a Windsor
 * kernel scope. An AsyncLocal holds a Guid that keys a static map of live scopes, so
 * GetCurrentScope can find the scope from continuations of the flow that created it. RequireScope
 * creates a scope only when none is current. Dispose removes the map entry and ends both inner
 * scopes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    internal sealed class AspNetCoreRequestScope : IDisposable
    {
        private static readonly AsyncLocal<Guid> AsyncLocal = new AsyncLocal<Guid>();
        private static readonly ConcurrentDictionary<Guid, AspNetCoreRequestScope> ScopeMap =
            new ConcurrentDictionary<Guid, AspNetCoreRequestScope>();

        private readonly Guid scopeGuid;
        private readonly IKernel kernel;
        private readonly IServiceScope serviceScope;
        private readonly IDisposable kernelScope;

        private AspNetCoreRequestScope(
            IKernel kernel, [NotNull] IServiceCollection serviceCollection, [NotNull] IServiceProvider serviceProvider)
        {
            this.kernel = kernel;
            ServiceCollection = serviceCollection;

            scopeGuid = Guid.NewGuid();
            // The scope is registered in the map before the inner scopes are created, so the
            // Dispose call in the catch can remove the entry after a partial construction.
            Boolean addSucceeded = ScopeMap.TryAdd(scopeGuid, this);
            AsyncLocal.Value = scopeGuid;

            try
            {
                serviceScope = serviceProvider.CreateScope();
                ServiceProvider = serviceScope.ServiceProvider;
                kernelScope = kernel.RequireScope();
            }
            catch (Exception)
            {
                // Releases the map entry and any inner scope already created, then rethrows the
                // original exception.
                Dispose();
                throw;
            }
        }

        [NotNull]
        public IServiceCollection ServiceCollection { get; }

        [NotNull]
        public IServiceProvider ServiceProvider { get; }

        [CanBeNull]
        public static AspNetCoreRequestScope GetCurrentScope()
        {
            Guid guid = AsyncLocal.Value;
            AspNetCoreRequestScope scope;
            // A flow that never set a scope, or whose scope has been disposed, finds no entry and
            // gets null.
            ScopeMap.TryGetValue(guid, out scope); // this can return null for scope
            return scope;
        }

        [CanBeNull]
        public static AspNetCoreRequestScope RequireScope(
            [NotNull] IKernel kernel,
            [NotNull] IServiceCollection serviceCollection, [NotNull] IServiceProvider serviceProvider)
        {
            AspNetCoreRequestScope scope = GetCurrentScope();
            if (scope == null)
            {
                return new AspNetCoreRequestScope(kernel, serviceCollection, serviceProvider);
            }

            // A nested call gets null, so its using block skips disposal and only the outer caller
            // ends the scope.
            return null;
        }

        public void Dispose()
        {
            // The kernel scope is disposed before the service scope, the reverse of creation.
            // Either may be null after a failed constructor. AsyncLocal is not reset, but once the
            // map entry is removed, lookups return null.
            Boolean removed = ScopeMap.TryRemove(scopeGuid, out AspNetCoreRequestScope scope);
            kernelScope?.Dispose();
            serviceScope?.Dispose();
        }
    }
}
