// ReSharper disable once CheckNamespace
namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using Castle.MicroKernel;
    using JetBrains.Annotations;
    using Microsoft.AspNetCore.Mvc.ViewComponents;

    /// <summary>
    /// An internal <see cref="IViewComponentActivator"/> using Windsor to
    /// create and release view components.
    /// </summary>
    internal class AspNetCoreViewComponentActivator : IViewComponentActivator
    {
        private readonly IKernel kernel;

        public AspNetCoreViewComponentActivator(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Throws rather than returning null when the kernel cannot resolve the type.
        /// </summary>
        [NotNull]
        public object Create(ViewComponentContext context)
        {
            // View components must be registered in the kernel or Resolve throws.
            var type = context.ViewComponentDescriptor.TypeInfo.AsType();

            return this.kernel.Resolve(type);
        }

        /// <summary>
        /// Pairs with Create so the kernel releases tracked instances.
        /// </summary>
        public void Release(ViewComponentContext context, object viewComponent) =>
            this.kernel.ReleaseComponent(viewComponent);
    }
}
