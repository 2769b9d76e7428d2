/*
 * Starts collected services by resolving their handlers, either when host code calls Start or, in
 * the facility's automatic mode, from its RegistrationCompleted handler. The facility feeds
 * handlers in through AddHandler as matching components register. The constructor subscribes to
 * the kernel so that Start can refuse to run before registration has finished. Resolving a handler
 * makes the container create the component, which runs its commission concerns, including the
 * start concern.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    /// <summary>
    /// Handles starting of services registered with <see cref="ServiceStarterFacility{TService}"/>
    /// </summary>
    /// <remarks>
    /// If this class is used then services will not be started automatically when registration completes.
    /// client code must manually call the <see cref="Start"/> method after registration is complete.
    /// </remarks>
    public class ServiceStarterStartTrigger
    {
        /// <summary>
        /// Backing field for check of whether or not registration is completed
        /// </summary>
        private bool registrationCompleted;

        /// <summary>
        /// Collects the set of component service handlers required by the trigger
        /// </summary>
        private List<IHandler> Handlers { get; } = new List<IHandler>();

        /// <summary>
        /// Construct an instance of <see cref="ServiceStarterStartTrigger"/>
        /// </summary>
        /// <param name="kernel">The Castle Windsor container</param>
        public ServiceStarterStartTrigger(IKernel kernel)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }

            kernel.RegistrationCompleted += (sender, e) => registrationCompleted = true;
        }

        /// <summary>
        /// Start all components which have been collected by the trigger
        /// </summary>
        public void Start()
        {
            // The flag is set only by the kernel's RegistrationCompleted event, so calling Start
            // during registration always throws.
            if (!registrationCompleted)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} may only be called after all components have been registered", nameof(Start)));
            }

            // The list is copied and cleared before resolving. A second Start then resolves
            // nothing already handled, and handlers added while resolving wait for a later call
            // instead of altering the list being iterated.
            IHandler[] handlers = Handlers.ToArray();
            Handlers.Clear();
            foreach (IHandler handler in handlers)
            {
                // Only the side effect of creation matters here. The returned instance is dropped,
                // so its lifetime stays with the container.
                handler.Resolve(CreationContext.CreateEmpty());
            }
        }

        /// <summary>
        /// Add a service handler
        /// </summary>
        /// <param name="handler">The handler</param>
        internal void AddHandler(IHandler handler)
        {
            this.Handlers.Add(handler);
        }
    }
}
