/*
 * Flags each component model the kernel builds as a service or not, storing the result through
 * ServiceControllerUtil.
 */
using System;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder;

namespace Quabelix.AppServices.Internal
{
    internal class ServiceControllerContributor : IContributeComponentModelConstruction
    {
        private readonly Type serviceType;

        public ServiceControllerContributor(Type serviceType)
        {
            this.serviceType = serviceType;
        }

        public void ProcessModel(
            IKernel kernel,
            ComponentModel model
        ) {
            var isService = ServiceControllerUtil.ComponentModelImplementsServiceInterface(model, serviceType);
            // The flag is written for false as well, so every built model carries an explicit
            // entry.
            ServiceControllerUtil.SetIsService(model, serviceType, isService);
        }
    }
}
