/*
 * Lets Castle Windsor fill dependencies of marked components from the ASP.NET Core services of the
 * current request. CanResolve and Resolve both read the ambient scope from AspNetCoreRequestScope.
 * CanResolve checks the component's mark in its extended properties, and during resolution also
 * checks that a scope exists and that its service collection holds the dependency's type. Resolve
 * then asks that scope's provider for the type.
 */
using System;
using System.Linq;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Microsoft.Extensions.DependencyInjection;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class AspNetCoreDependencyResolver : ISubDependencyResolver
    {
        public Boolean CanResolve(
            CreationContext context, ISubDependencyResolver contextHandlerResolver,
            ComponentModel model, DependencyModel dependency)
        {
            // During a resolution all three conditions must hold: the component is marked, a
            // request scope is open, and the service is registered.
            if (context.IsResolving)
            {
                if (!IsComponentAspNetCoreAware(model))
                {
                    // We can only inject into components registered with the AspNetCoreAware extension method.
                    return false;
                }

                AspNetCoreRequestScope scope = AspNetCoreRequestScope.GetCurrentScope();
                if (scope is null)
                {
                    // We can only inject into AspNetCore-dependent components if a request scope exists.
                    return false;
                }

                // We inject only dependencies that are registered with AspNetCore as well.
                return IsServiceInServiceCollection(scope.ServiceCollection, dependency.TargetType);
            }
            // Outside a resolution only the mark is checked, so no open scope or registration is
            // needed then.
            return IsComponentAspNetCoreAware(model);
        }

        public Object Resolve(
            CreationContext context, ISubDependencyResolver contextHandlerResolver,
            ComponentModel model, DependencyModel dependency)
        {
            // The scope is looked up again rather than taken from CanResolve, and this throws if
            // the scope has ended between the two calls.
            AspNetCoreRequestScope scope = AspNetCoreRequestScope.GetCurrentScope();
            if (scope is null)
            {
                throw new InvalidOperationException("No active scope!");
            }

            // GetRequiredService throws if the scope's provider cannot supply the type.
            Object service = scope.ServiceProvider.GetRequiredService(dependency.TargetType);
            return service;
        }

        private static Boolean IsComponentAspNetCoreAware(ComponentModel model)
        {
            // A null or non-Boolean value gives null from the as cast, and null is not equal to
            // true, so the component counts as unmarked.
            return model.ExtendedProperties[AspNetCoreFacility.IsAspNetCoreAwareComponentKey] as Boolean? == true;
        }

        private static Boolean IsServiceInServiceCollection(IServiceCollection serviceCollection, Type serviceType)
        {
            if (serviceCollection.Any(desc => desc.ServiceType == serviceType))
            {
                return true;
            }

            // Example: a request for IOptions<Foo> has no exact match when only the open
            // IOptions<> is registered. The open registration is a generic definition, and its
            // definition equals that of IOptions<Foo>, so the check returns true. Closed
            // registrations are skipped by this branch.
            if (serviceType.IsGenericType)
            {
                Type openGenericServiceType = serviceType.GetGenericTypeDefinition();
                return serviceCollection
                    .Select(desc => desc.ServiceType)
                    .Where(t => t.IsGenericTypeDefinition)
                    .Any(t => t.GetGenericTypeDefinition() == openGenericServiceType);
            }

            return false;
        }
    }
}
