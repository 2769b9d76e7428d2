namespace Quabelix.Web.CastleWindsor.AspNetCore
{
    using Castle.MicroKernel;
    using Castle.MicroKernel.Registration;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Controllers;

    /// <summary>
    /// An internal <see cref="IControllerActivator"/> using Windsor to create
    /// and release controllers.
    /// </summary>
    internal sealed class AspNetCoreControllerActivator : IControllerActivator
    {
        private readonly IKernel kernel;

        public AspNetCoreControllerActivator(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// The controller type comes from the action descriptor, so every controller must be
        /// registered in the kernel or Resolve throws.
        /// </summary>
        public object Create(ControllerContext context)
        {
            var type = context.ActionDescriptor.ControllerTypeInfo.AsType();

            return this.kernel.Resolve(type);
        }

        /// <summary>
        /// Pairs with Create so the kernel can dispose whatever it tracked for this controller.
        /// </summary>
        public void Release(ControllerContext context, object controller)
        {
            this.kernel.ReleaseComponent(controller);
        }
    }
}
