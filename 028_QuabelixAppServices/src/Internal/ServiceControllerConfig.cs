using System;
using System.Reflection;

namespace Quabelix.AppServices.Internal
{
    /// <summary>
    /// An immutable snapshot passed from the facility to the controller, holding the service type
    /// and the three hook methods looked up for it.
    /// </summary>
    internal sealed class ServiceControllerConfig
    {
        /// <summary>
        /// No argument is checked here; the facility only builds it after finding all three
        /// methods, so none of them is null.
        /// </summary>
        public ServiceControllerConfig(Type serviceType, MethodInfo initMethod, MethodInfo startMethod, MethodInfo stopMethod)
        {
            ServiceType = serviceType;
            InitMethod = initMethod;
            StartMethod = startMethod;
            StopMethod = stopMethod;
        }

        /// <summary>
        /// The service type
        /// </summary>
        public Type ServiceType { get; }

        /// <summary>
        /// The init method
        /// </summary>
        public MethodInfo InitMethod { get; }

        /// <summary>
        /// The start method
        /// </summary>
        public MethodInfo StartMethod { get; }

        /// <summary>
        /// The stop method
        /// </summary>
        public MethodInfo StopMethod { get; }
    }
}
