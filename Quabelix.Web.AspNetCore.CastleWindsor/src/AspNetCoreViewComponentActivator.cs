/*
 * Lets MVC create view components through the Windsor kernel. Create resolves the type named by
 * the view component descriptor, and Release returns that instance to the kernel after the
 * component has run.
 */
using System;
using System.Reflection;
using Castle.MicroKernel;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using JetBrains.Annotations;

namespace Quabelix.Web.AspNetCore.CastleWindsor
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class AspNetCoreViewComponentActivator : IViewComponentActivator
    {
        private readonly IKernel kernel;

        public AspNetCoreViewComponentActivator(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public Object Create(ViewComponentContext context)
        {
            TypeInfo viewComponentTypeInfo = context.ViewComponentDescriptor.TypeInfo;
            Type viewComponentType = viewComponentTypeInfo.AsType();
            // Resolve throws when the kernel has no component for this view component type.
            return kernel.Resolve(viewComponentType);
        }

        public void Release(ViewComponentContext context, Object viewComponent)
        {
            kernel.ReleaseComponent(viewComponent);
        }
    }
}
