namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using System;
    using Castle.Core;
    using Castle.MicroKernel.Registration;
    using JetBrains.Annotations;

    public static class WindsorComponentRegistrationExtensions
    {
        // ASP.NET Core code knows nothing about Windsor. By tagging the component using an
        // extended property, we allow the resolver to satisfy its dependencies from ASP.NET Core's
        // service provider.

        /// <summary>
        /// Register a component scoped to the ASP.NET Core's request scope.
        /// That means the component will use ASP.NET's request-scope
        /// <see cref="IServiceProvider"/> instead of creating individual
        /// instances per component.
        /// </summary>
        public static ComponentRegistration<TService> LifestylePerAspNetCoreRequest<TService>(
            [NotNull] this ComponentRegistration<TService> @this)
            where TService : class =>
            @this.LifestyleScoped().AspNetCoreAware();

        /// <summary>
        /// Marks the component so the sub-resolver may satisfy its dependencies from the request's
        /// service provider.
        /// </summary>
        [NotNull]
        public static ComponentRegistration<TService> AspNetCoreAware<TService>(
            [NotNull] this ComponentRegistration<TService> @this)
            where TService : class =>
            @this.ExtendedProperties(Property.ForKey(AspNetCoreFacility.IsAspNetCoreAwareComponentKey).Eq(true));
    }
}
