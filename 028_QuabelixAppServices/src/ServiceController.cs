using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.LifecycleConcerns;
using Quabelix.AppServices.Internal;

namespace Quabelix.AppServices
{
    /// <summary>
    /// Controller object that controls the state of an application service
    /// </summary>
    public sealed class ServiceController : IServiceController, IDisposable
    {
        /// <summary>
        /// Set once Configure has run; StartServicesAsync and StopServicesAsync throw until then,
        /// so the facility must be initialised first.
        /// </summary>
        private bool configured;
        /// <summary>
        /// Once set, this is never cleared, so StartServicesAsync and Configure can only succeed
        /// before the first start attempt, even if that attempt threw.
        /// </summary>
        private bool starting;
        /// <summary>
        /// Once set, this is never cleared, so a second StopServicesAsync call throws instead of
        /// stopping or disposing anything twice.
        /// </summary>
        private bool stopping;
        private Type serviceType;
        private MethodInfo initMethod;
        private MethodInfo startMethod;
        private MethodInfo stopMethod;
        /// <summary>
        /// Holds one permit, so start and stop run one at a time; a stop issued during a start
        /// waits until the start has finished or failed.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private readonly MethodInfo disposeMethod = typeof(IDisposable).GetMethod(nameof(IDisposable.Dispose), Type.EmptyTypes);

        /// <summary>
        /// Handlers whose component model matches serviceType, in registration order; only these
        /// are resolved at start.
        /// </summary>
        private List<IHandler> Handlers { get; } = new List<IHandler>();
        /// <summary>
        /// Instances in creation order. Start runs in this order, while stop and dispose walk it
        /// backwards, so a service built from another's dependency is stopped before that
        /// dependency.
        /// </summary>
        private List<object> ResolvedServiceInstances { get; } = new List<object>();
        /// <summary>
        /// Keyed by the instance itself, so the same instance created twice would make Add throw in
        /// Kernel_ComponentCreated.
        /// </summary>
        private Dictionary<object, ComponentModel> ComponentMap { get; } = new Dictionary<object, ComponentModel>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ServiceController(IKernel kernel)
        {
            Kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
            // Subscribing in the constructor lets components registered before the start be
            // discovered; the controller has to exist before any service is registered.
            Kernel.ComponentRegistered += Kernel_ComponentRegistered;
            kernel.ComponentCreated += Kernel_ComponentCreated;
        }

        private IKernel Kernel { get; }

        /// <summary>
        /// Starts all Init and Start methods defined on the components registered
        /// </summary>
        public async Task StartServicesAsync()
        {
            // Everything after this wait, including the finally that releases the permit, runs
            // under the lock.
            await semaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                EnsureConfigured(nameof(StartServicesAsync));
                EnsureNotStarting(nameof(StartServicesAsync));
                EnsureNotStopping(nameof(StartServicesAsync));

                starting = true;

                // The handler set is frozen here, so services registered after the start are never
                // run by this controller.
                Kernel.ComponentRegistered -= Kernel_ComponentRegistered;

                // Resolving makes the kernel raise ComponentCreated for each service and for any
                // service it depends on, which fills ResolvedServiceInstances in dependency-first
                // order.
                ResolveServiceObjects();

                // Unsubscribed only after resolving, so instances created later, such as another
                // resolve of a transient, are not added.
                Kernel.ComponentCreated -= Kernel_ComponentCreated;

                // Every Init call finishes before any Start call, so a Start method can rely on
                // all services being initialised.
                await InitServiceObjectsAsync().ConfigureAwait(false);

                await StartServiceObjectsAsync().ConfigureAwait(false);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// StopServicesAsync
        /// </summary>
        public async Task StopServicesAsync()
        {
            await semaphoreSlim.WaitAsync().ConfigureAwait(false);

            try
            {
                EnsureConfigured(nameof(StopServicesAsync));
                EnsureNotStopping(nameof(StopServicesAsync));

                stopping = true;

                // Stop calls come before any Dispose, so a Stop method can still use the services
                // it depends on.
                await StopServiceObjectsAsync().ConfigureAwait(false);

                await DisposeServiceObjectsAsync().ConfigureAwait(false);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Kernel.ComponentRegistered -= Kernel_ComponentRegistered;
            Kernel.ComponentCreated -= Kernel_ComponentCreated;
            semaphoreSlim.Dispose();
        }

        internal void Configure(ServiceControllerConfig config)
        {
            EnsureNotStarting(nameof(Configure));
            EnsureNotStopping(nameof(Configure));

            serviceType = config.ServiceType;
            initMethod = config.InitMethod;
            startMethod = config.StartMethod;
            stopMethod = config.StopMethod;

            configured = true;
        }

        /// <summary>
        /// Each handler is resolved only to trigger creation; the returned instances are checked
        /// against the ones seen by Kernel_ComponentCreated and are not kept otherwise.
        /// </summary>
        private void ResolveServiceObjects()
        {
            var directlyResolvedInstances = new List<object>();

            foreach (var handler in Handlers)
            {
                var instance = handler.Resolve(CreationContext.CreateEmpty());
                directlyResolvedInstances.Add(instance);
            }

            Debug.Assert(
                directlyResolvedInstances.All(x => ResolvedServiceInstances.Contains(x)),
                "directlyResolvedInstances.All(x => ResolvedServiceInstances.Contains(x))");

            // This assumes that each handler yields exactly one instance during the resolve,
            // meaning no extra matching instances are created along the way.
            Debug.Assert(ResolvedServiceInstances.Count == Handlers.Count, "ResolvedServiceInstances.Count == Handlers.Count");
        }

        private async Task InitServiceObjectsAsync()
        {
            foreach (var instance in ResolvedServiceInstances)
            {
                var model = ComponentMap[instance];
                // The per-model flag keeps Init to one call per component model, even if the same
                // model appears again.
                if (ServiceControllerUtil.TrySetInitMethodInvoked(model, serviceType))
                {
                    await ServiceControllerUtil.InvokeServiceMethodAsync(instance, initMethod).ConfigureAwait(false);
                }
            }
        }

        private async Task StartServiceObjectsAsync()
        {
            foreach (var instance in ResolvedServiceInstances)
            {
                var model = ComponentMap[instance];
                if (ServiceControllerUtil.TrySetStartMethodInvoked(model, serviceType))
                {
                    try
                    {
                        await ServiceControllerUtil.InvokeServiceMethodAsync(instance, startMethod).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // The failure is recorded before rethrowing, so the stop step skips this
                        // service. Services after it in the list are never started, because the
                        // exception ends the loop.
                        ServiceControllerUtil.SetStartMethodFailed(ComponentMap[instance], serviceType);
                        throw;
                    }
                }
            }
        }

        private async Task StopServiceObjectsAsync()
        {
            var serviceInstancesInReverseOrder = ResolvedServiceInstances.AsEnumerable().Reverse();
            foreach (var instance in serviceInstancesInReverseOrder)
            {
                var model = ComponentMap[instance];

                // not invoked; nothing to do
                if (ServiceControllerUtil.TrySetStartMethodInvoked(model, serviceType))
                {
                    continue;
                }

                // there was a failure starting; do not call stop method
                if (ServiceControllerUtil.GetStartMethodFailed(model, serviceType))
                {
                    continue;
                }

                if (ServiceControllerUtil.TrySetStopMethodInvoked(model, serviceType))
                {
                    await ServiceControllerUtil.InvokeServiceMethodAsync(instance, stopMethod).ConfigureAwait(false);
                }
            }
        }

        private async Task DisposeServiceObjectsAsync()
        {
            var serviceInstancesInReverseOrder = ResolvedServiceInstances.AsEnumerable().Reverse();
            foreach (var instance in serviceInstancesInReverseOrder)
            {
                var model = ComponentMap[instance];

                // The check uses the implementation type, so a disposable class is disposed here
                // even when its registered service type is not disposable.
                var isDisposable = typeof(IDisposable).IsAssignableFrom(model.Implementation);

                if (isDisposable && ServiceControllerUtil.TrySetDisposeMethodInvoked(model, serviceType))
                {
                    // remove the disposal concern so that Dispose is not called twice; we want to control
                    // the order in which Dispose is called
                    var disposableConcern = model.Lifecycle.DecommissionConcerns
                        .OfType<DisposalConcern>().FirstOrDefault();
                    if (disposableConcern != null)
                    {
                        // With the container's disposal concern removed, releasing the component
                        // later does not call Dispose a second time.
                        model.Lifecycle.Remove(disposableConcern);
                    }

                    await ServiceControllerUtil.InvokeServiceMethodAsync(instance, disposeMethod).ConfigureAwait(false);
                }
            }
        }

        private void Kernel_ComponentRegistered(string key, IHandler handler)
        {
            if (ServiceControllerUtil.IsService(handler.ComponentModel, serviceType))
            {
                Handlers.Add(handler);
            }
        }

        private void Kernel_ComponentCreated(ComponentModel model, object instance)
        {
            // Reference equality ties the instance to one of the collected handlers; instances of
            // other components are ignored.
            if (Handlers.Any(x => ReferenceEquals(x.ComponentModel, model)))
            {
                ResolvedServiceInstances.Add(instance);
                ComponentMap.Add(instance, model);
            }
        }

        private void EnsureConfigured(string methodName)
        {
            if (!configured)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} may only be called after {1} is registered with a service controller facility",
                    methodName,
                    nameof(ServiceController)));
            }
        }

        private void EnsureNotStarting(string methodName)
        {
            if (starting)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} may only be called before starting",
                    methodName));
            }
        }

        private void EnsureNotStopping(string methodName)
        {
            if (stopping)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} may only be called before stopping",
                    methodName));
            }
        }
    }
}
