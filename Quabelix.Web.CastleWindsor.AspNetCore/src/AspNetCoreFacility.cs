namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using Castle.MicroKernel.Facilities;
    using Castle.MicroKernel.Registration;

    public class AspNetCoreFacility : AbstractFacility
    {
        internal const string IsAspNetCoreAwareComponentKey = "Quabelix.AspNetCoreFacility.IsAspNetCoreAwareComponent";

        /// <summary>
        /// The sub-resolver must be added before components resolve, or marked dependencies fall
        /// back to the kernel.
        /// </summary>
        protected override void Init()
        {
            this.Kernel.Resolver.AddSubResolver(new AspNetCoreDependencyResolver());

            this.Kernel.Register(Component.For<IServiceProviderFactory>().ImplementedBy<ServiceProviderFactory>().LifestyleSingleton());
        }
    }
}
