namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using System.Linq;
    using Castle.Core;
    using Castle.MicroKernel;
    using Castle.MicroKernel.Context;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// An internal <see cref="ISubDependencyResolver"/> which uses the
    /// component's dependency "knowledge" to discover all types reachable only
    /// from AspNetCore-aware components and satisfy those dependencies using
    /// the ASP.NET Core's default <see cref="IServiceProvider"/> (in the
    /// current request context).
    /// </summary>
    internal sealed class AspNetCoreDependencyResolver : ISubDependencyResolver
    {
        /// <summary>
        /// During resolution the component must be marked, a request scope must be open and the
        /// collection must hold the service; otherwise only the mark is checked.
        /// </summary>
        public bool CanResolve(
            CreationContext context,
            ISubDependencyResolver contextHandlerResolver,
            ComponentModel model,
            DependencyModel dependency) => context.IsResolving
                ? IsComponentAspNetCoreAware(model) &&
                  AspNetCoreRequestScope.GetCurrentScope() is AspNetCoreRequestScope scope &&
                  IsServiceInServiceCollection(scope.ServiceCollection, dependency.TargetType)
                : IsComponentAspNetCoreAware(model);

        public object Resolve(
            CreationContext context,
            ISubDependencyResolver contextHandlerResolver,
            ComponentModel model,
            DependencyModel dependency)
        {
            // CanResolve checked for a scope, but this throws if the scope ended between the two
            // calls.
            var scope = AspNetCoreRequestScope.GetCurrentScope() ??
                        throw new InvalidOperationException("No active scope!");

            return scope.ServiceProvider.GetRequiredService(dependency.TargetType);
        }

        /// <summary>
        /// A missing or non-bool property counts as not marked.
        /// </summary>
        private static bool IsComponentAspNetCoreAware(ComponentModel model) =>
            model.ExtendedProperties[AspNetCoreFacility.IsAspNetCoreAwareComponentKey] is bool value && value;

        /// <summary>
        /// Open generics match by definition, so a registered IOptions&lt;&gt; satisfies
        /// IOptions&lt;Foo&gt;.
        /// </summary>
        private static bool IsServiceInServiceCollection(IServiceCollection serviceCollection, Type serviceType) =>
            serviceCollection.Any(desc => desc.ServiceType == serviceType) ||
            serviceType.IsGenericType && serviceCollection
                .Select(desc => desc.ServiceType).Where(t => t.IsGenericTypeDefinition)
                .Any(t => t.GetGenericTypeDefinition() == serviceType.GetGenericTypeDefinition());
    }
}
