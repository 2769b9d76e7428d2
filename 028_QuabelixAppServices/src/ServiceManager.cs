/*
 * Adds service lifecycle handling to a Windsor container as a facility. The constructor creates a
 * resolver that tracks service components and a controller built on it, then adds itself to the
 * container, which runs Init. Init installs the contributor that flags service models and
 * registers a logging interceptor for IService implementations. The public methods hand starting
 * and stopping to the controller, and Dispose disposes the controller and then the resolver.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core;
using Castle.Core.Configuration;
using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.ModelBuilder;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Quabelix.AppServices.Internal;
using Quabelix.CastleWindsor.Interceptor;
using Quabelix.Logging;

namespace Quabelix.AppServices
{
    public class ServiceManager : AbstractFacility
    {
        private readonly ServiceObjectWindsorResolver<IService> resolver;
        private readonly ServiceController serviceController;
        private readonly ILogger logger;

        public ServiceManager(IWindsorContainer container, ILogger logger = null)
        {
            if (container == null) {
                throw new ArgumentNullException(nameof(container));
            }

            this.logger = logger;
            // The resolver subscribes to component registration here, before AddFacility, so it is
            // already listening when components are registered after Init.
            resolver = new ServiceObjectWindsorResolver<IService>(container.Kernel);
            serviceController = new ServiceController(resolver);
            container.AddFacility(this);
        }
        
        public Task InitAndStartAllServicesAsync()
        {
            return serviceController.StartServicesAsync();
        }

        public Task StartAllServicesAsync(CancellationToken cancellationToken)
        {
            return serviceController.StartServicesAsync();
        }

        public Task StopAndDisposeAllServicesAsync()
        {
            return serviceController.StopServicesAsync();
        }

        protected override void Dispose()
        {
            serviceController.Dispose();
            resolver.Dispose();
        }

        protected override void Init()
        {
            // Must be added before service components are registered, since the resolver reads the
            // flag this contributor writes when each registration event fires.
            Kernel
                .ComponentModelBuilder.AddContributor(new ServiceControllerContributor(typeof(IService)));

            Kernel.Register(
                Component.For<ServiceStartStopInterceptor>()
                    .DynamicParameters((kernel, parameters) => {
                        // Without a logger, no ILogger argument is supplied and the interceptor
                        // may be built with its parameterless constructor.
                        if (logger != null) {
                            parameters.AddTyped<ILogger>(logger);
                        }
                    })
                    .LifestyleTransient()
            );
            
            Kernel
                .ComponentModelBuilder.AddContributor(
                    new InterceptorsContributor(
                        componentModel => typeof(IService).IsAssignableFrom(componentModel.Implementation),
                        new[] { InterceptorReference.ForType<ServiceStartStopInterceptor>() }
                    )
                );
        }
    }
}
