/*
 * Fluent registration helpers. AspNetCoreAware sets the facility's ASP.NET Core-aware extended
 * property to true on a registration. LifestylePerAspNetCoreRequest applies Windsor's scoped
 * lifestyle and also adds that same flag.
 */
using Castle.MicroKernel.Registration;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    public static class WindsorComponentRegistrationExtensions
    {
        public static ComponentRegistration<TService> LifestylePerAspNetCoreRequest<TService>(
            this ComponentRegistration<TService> @this) where TService : class
        {
            return @this.LifestyleScoped().AspNetCoreAware();
        }

        public static ComponentRegistration<TService> AspNetCoreAware<TService>(
            this ComponentRegistration<TService> @this) where TService : class
        {
            return @this.ExtendedProperties(Property.ForKey(AspNetCoreFacility.IsAspNetCoreAwareComponentKey).Eq(true));
        }
    }
}
