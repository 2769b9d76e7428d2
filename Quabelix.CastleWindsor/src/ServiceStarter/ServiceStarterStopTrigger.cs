/*
 * Stops, in reverse creation order, every tracked instance of a collected service that the
 * container has created and not yet destroyed, when host code calls Stop. The facility hands this
 * trigger matching handlers through AddHandler and its settings through Configure during Init. The
 * constructor subscribes to the kernel's created and destroyed events, which add and remove
 * instances whose model belongs to a collected handler. Stop detaches those events and runs a
 * proxy-free stop concern on each tracked instance. It disposes an instance only when its model
 * carries the container's disposal concern.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.LifecycleConcerns;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    /// <summary>
    /// Handles stopping of services registered with <see cref="ServiceStarterFacility{TService}"/>
    /// </summary>
    /// <remarks>
    /// If this class is used then services will not be stopped automatically when the application shuts down.
    /// They will remain stopped until resolved again, at which point they will be restarted by <see cref="ServiceStarterStartTrigger"/>.
    /// Client code must manually call the <see cref="Stop"/> method when the application is closing to ensure
    /// that the components are stopped in a timely manner. <see cref="Stop"/> will dispose the components by default.
    /// NOTE: If this trigger is used then <see cref="ServiceStarterStartTrigger"/> must be the trigger used for component startup.
    /// </remarks>
    public class ServiceStarterStopTrigger
    {
        /// <summary>
        /// Backing field for check of whether or not registration is completed
        /// </summary>
        private bool registrationCompleted;

        /// <summary>
        /// Backing field for check of whether or not the system has been configured
        /// </summary>
        private bool configured;

        /// <summary>
        /// Backing field for check of whether or not stopping of the services has begun
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Collects the set of component service handlers required by the trigger
        /// </summary>
        private List<IHandler> Handlers { get; } = new List<IHandler>();

        /// <summary>
        /// Collects the component instances which were resolved
        /// </summary>
        private List<object> ResolvedInstances { get; } = new List<object>();

        /// <summary>
        /// The map of component model instances to component model definitions
        /// </summary>
        private Dictionary<object, ComponentModel> ComponentMap { get; } = new Dictionary<object, ComponentModel>();

        /// <summary>
        /// The service type
        /// </summary>
        private Type serviceType;

        /// <summary>
        /// The service `stop' method
        /// </summary>
        private MethodInfo stopMethod;

        /// <summary>
        /// Flag indicating whether or not to await async methods
        /// </summary>
        private bool blockOnAsync;

        /// <summary>
        /// Construct an instance of <see cref="ServiceStarterStopTrigger"/>
        /// </summary>
        /// <param name="kernel">The Castle Windsor container</param>
        public ServiceStarterStopTrigger(IKernel kernel)
        {
            // The kernel is kept so that Stop can detach these same handlers and pass the kernel
            // to each stop concern.
            Kernel = kernel ?? throw new ArgumentNullException("kernel");
            kernel.RegistrationCompleted += (sender, e) => registrationCompleted = true;
            // Tracking begins as soon as the trigger exists, before the facility has configured
            // it. Only models whose handler has been added are recorded.
            kernel.ComponentCreated += OnComponentCreated;
            kernel.ComponentDestroyed += OnComponentDestroyed;
        }

        /// <summary>
        /// The kernel
        /// </summary>
        private IKernel Kernel { get; }

        /// <summary>
        /// Stop all components which have been resolved
        /// </summary>
        public void Stop()
        {
            // Without this check, a stop during registration would see only part of the services.
            if (!registrationCompleted)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called after all components have been registered", nameof(Stop)));
            }

            // Events are detached before the loop, so instances created or destroyed during or
            // after Stop are no longer tracked. This happens even when the configured check below
            // then throws.
            Kernel.ComponentCreated -= OnComponentCreated;
            Kernel.ComponentDestroyed -= OnComponentDestroyed;

            // From here on AddHandler throws, so no handler can join once stopping has begun.
            stopping = true;

            if (!configured)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called after {1} is registered with a service starter facility", nameof(Stop), nameof(ServiceStarterStopTrigger)));
            }

            // The order is reversed so the most recently created instance stops first. For
            // instances created in the order A, B, C, the stop order is C, B, A. Copying to an
            // array lets the loop remove entries from the list it reads.
            object[] instances = Enumerable.Reverse(ResolvedInstances).ToArray();
            foreach (object instance in instances)
            {
                // Every tracked instance was added to both collections together, so this lookup
                // finds its model.
                ComponentModel model = ComponentMap[instance];
                // This follows the container: only a model that already has a DisposalConcern gets
                // its instance disposed after the stop method.
                DisposalConcern disposalConcern = model.Lifecycle.DecommissionConcerns.OfType<DisposalConcern>().FirstOrDefault();
                bool shouldDispose = disposalConcern != null;

                // useProxy is false, so the stop method is called on the raw instance. The
                // concern's per-model flag still skips a model whose stop already ran, and its
                // disposal is skipped along with it.
                IDecommissionConcern decommissionConcern = new ServiceStarterStopConcern(Kernel, this.serviceType, this.stopMethod, blockOnAsync, false, shouldDispose);
                decommissionConcern.Apply(model, instance);

                // Entries are removed one by one as they are handled. If a stop method throws, the
                // instances not yet handled stay tracked, and a later Stop call handles them.
                ResolvedInstances.Remove(instance);
                ComponentMap.Remove(instance);
            }
        }

        /// <summary>
        /// Configure the service stop trigger
        /// </summary>
        /// <param name="serviceType">The service type</param>
        /// <param name="stopMethod">The service `stop' method</param>
        /// <param name="blockOnAsync">A boolean value indicating whether to await async methods or not</param>
        internal void Configure(Type serviceType, MethodInfo stopMethod, bool blockOnAsync)
        {
            this.serviceType = serviceType;
            this.stopMethod = stopMethod;
            this.blockOnAsync = blockOnAsync;
            // Until the facility's Init calls this method, Stop throws.
            this.configured = true;
        }

        /// <summary>
        /// Add a service component handler
        /// </summary>
        /// <param name="handler">The component handler</param>
        internal void AddHandler(IHandler handler)
        {
            // Once Stop has begun, new handlers are rejected. The facility's registration handler
            // therefore throws for any matching component registered afterwards.
            if (this.stopping)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called before stopping", nameof(AddHandler)));
            }

            this.Handlers.Add(handler);
        }

        /// <summary>
        /// Matching compares the model object itself rather than its name or type, so only
        /// components behind a collected handler are tracked. Instances are recorded in creation
        /// order, which Stop reverses.
        /// </summary>
        private void OnComponentCreated(ComponentModel model, object instance)
        {
            if (Handlers.Any(x => object.ReferenceEquals(x.ComponentModel, model)))
            {
                ResolvedInstances.Add(instance);
                ComponentMap.Add(instance, model);
            }
        }

        /// <summary>
        /// A destroyed instance has already been through its decommission concerns, including the
        /// stop concern, so it is dropped and Stop never stops it again.
        /// </summary>
        private void OnComponentDestroyed(ComponentModel model, object instance)
        {
            if (Handlers.Any(x => object.ReferenceEquals(x.ComponentModel, model)))
            {
                ResolvedInstances.Remove(instance);
                ComponentMap.Remove(instance);
            }
        }
    }
}
