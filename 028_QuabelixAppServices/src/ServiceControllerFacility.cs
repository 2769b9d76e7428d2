using System;
using System.Globalization;
using System.Reflection;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.Facilities;
using Quabelix.AppServices.Internal;

namespace Quabelix.AppServices
{
    /// <summary>
    /// ServiceControllerFacility
    /// </summary>
    public class ServiceControllerFacility<TService> : AbstractFacility
    {
        /// <summary>
        /// These defaults are used unless the matching *UsingMethod call replaces them before the
        /// facility's Init runs.
        /// </summary>
        private const string DefaultInitMethodName = "Init";
        private const string DefaultStartMethodName = "Start";
        private const string DefaultStopMethodName = "Stop";

        private string initMethodName = DefaultInitMethodName;
        private string startMethodName = DefaultStartMethodName;
        private string stopMethodName = DefaultStopMethodName;

        private ServiceController serviceController;
        
        /// <summary>
        /// Each closed generic type has its own static value, so every TService facility keeps its
        /// own service type.
        /// </summary>
        private static Type ServiceType { get; } = typeof(TService);

        /// <summary>
        /// InitUsingMethod
        /// </summary>
        public void InitUsingMethod(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            initMethodName = methodName;
        }

        /// <summary>
        /// StartUsingMethod
        /// </summary>
        public void StartUsingMethod(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            startMethodName = methodName;
        }

        /// <summary>
        /// StopUsingMethod
        /// </summary>
        public void StopUsingMethod(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            stopMethodName = methodName;
        }

        /// <summary>
        /// SetServiceController
        /// </summary>
        public void SetServiceController(ServiceController serviceController)
        {
            // The controller has to be set before the facility is added to the container, because
            // Init throws without one.
            this.serviceController = serviceController ?? throw new ArgumentNullException(nameof(serviceController));
        }

        protected override void Init()
        {
            if (serviceController == null)
            {
                throw new InvalidOperationException("No service controller specified!");
            }

            // Only public parameterless methods declared on or inherited by TService are found. A
            // missing method fails the facility's Init, so a misnamed hook is caught at container
            // setup and not at start.
            var initMethod = ServiceType.GetMethod(initMethodName, Type.EmptyTypes);
            if (initMethod == null)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture, "No parameterless init method '{0}' on {1}!", initMethodName, ServiceType));
            }

            var startMethod = ServiceType.GetMethod(startMethodName, Type.EmptyTypes);
            if (startMethod == null)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture, "No parameterless start method '{0}' on {1}!", startMethodName, ServiceType));
            }

            var stopMethod = ServiceType.GetMethod(stopMethodName, Type.EmptyTypes);
            if (stopMethod == null)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture, "No parameterless stop method '{0}' on {1}!", stopMethodName, ServiceType));
            }

            // Configure throws if the controller is already starting or stopping, so this facility
            // cannot change the hooks of a controller that is already running.
            serviceController.Configure(new ServiceControllerConfig(ServiceType, initMethod, startMethod, stopMethod));

            // adds our component model contributor, so that components can be automatically discovered
            Kernel.ComponentModelBuilder.AddContributor(new ServiceControllerContributor(ServiceType));
        }
    }
}
