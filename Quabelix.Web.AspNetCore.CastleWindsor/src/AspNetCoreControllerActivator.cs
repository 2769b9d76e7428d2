/*
 * Lets MVC build controllers through the Castle Windsor kernel. Create resolves the controller
 * type named by the action descriptor, and Release hands that same instance back to the kernel so
 * it can end the component's lifestyle.
 */
using System;
using System.Reflection;
using Castle.MicroKernel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal sealed class AspNetCoreControllerActivator : IControllerActivator
    {
        private readonly IKernel kernel;

        public AspNetCoreControllerActivator(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public Object Create(ControllerContext context)
        {
            TypeInfo controllerTypeInfo = context.ActionDescriptor.ControllerTypeInfo;
            Type controllerType = controllerTypeInfo.AsType();
            // Resolve throws when the kernel has no component for this controller type, so the
            // request fails instead of falling back to MVC's own activation.
            return kernel.Resolve(controllerType);
        }

        public void Release(ControllerContext context, Object controller)
        {
            kernel.ReleaseComponent(controller);
        }
    }
}
