/*
 * Calls a service's stop method when a component instance is decommissioned, at most once per
 * component model and service type. The facility attaches it with a proxy and without disposal, so
 * the container's own disposal concern runs after it. The stop trigger builds its own instance
 * with no proxy and turns disposal on when the model would be disposed. A per-model flag in
 * ExtendedProperties keeps these two paths from stopping the same model twice.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using Castle.MicroKernel.LifecycleConcerns;
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    /// <summary>
    /// Internal handler for stopping services
    /// </summary>
    internal class ServiceStarterStopConcern : IDecommissionConcern
    {
        /// <summary>
        /// The service type
        /// </summary>
        private readonly Type serviceType;

        /// <summary>
        /// The service `stop' method
        /// </summary>
        private readonly MethodInfo stopMethod;

        /// <summary>
        /// Indicates whether or not to await async methods
        /// </summary>
        private readonly bool asyncAware;

        /// <summary>
        /// Indicates whether to use a proxy object when invoking the stop method or not
        /// </summary>
        private readonly bool useProxy;

        /// <summary>
        /// Indicates whether to call IDisposable.Dispose or not
        /// </summary>
        private readonly bool shouldDispose;

        /// <summary>
        /// The kernel
        /// </summary>
        private IKernel Kernel { get; }

        /// <summary>
        /// Construct an instance of <see cref="ServiceStarterStopConcern"/>
        /// </summary>
        /// <param name="kernel">The Windsor kernel</param>
        /// <param name="serviceType">The service type</param>
        /// <param name="stopMethod">The service `stop' method</param>
        /// <param name="asyncAware">A boolean value indicating whether to await async methods or not</param>
        public ServiceStarterStopConcern(IKernel kernel, Type serviceType, MethodInfo stopMethod, bool asyncAware, bool useProxy = true, bool shouldDispose = false)
        {
            this.Kernel = kernel;
            this.serviceType = serviceType;
            this.stopMethod = stopMethod;
            this.asyncAware = asyncAware;
            this.useProxy = useProxy;
            this.shouldDispose = shouldDispose;
        }

        /// <inheritdoc />
        public void Apply(ComponentModel model, object component)
        {
            // Once the flag is set for a model, every later Apply for that model returns here.
            // That includes other instances of the same model, such as a second instance of a
            // transient component.
            if (!TrySetStopMethodInvoked(model))
            {
                return;
            }

            object target;
            // With a proxy, the stop call passes through the model's interceptors. The stop
            // trigger passes false here, so it calls the raw instance.
            if (this.useProxy)
            {
                CreationContext context = CreationContext.CreateEmpty();
                target = this.Kernel.ProxyFactory.Create(this.Kernel, component, model, context);
            }
            else
            {
                target = component;
            }

            InvokeStopMethod(target);

            // Only the raw component is disposed, never the proxy. A component that does not
            // implement IDisposable is skipped.
            if (shouldDispose)
            {
                (component as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Invokes the service stop method
        /// </summary>
        /// <param name="target">The object instance on which to invoke the service stop method</param>
        private void InvokeStopMethod(object target)
        {
            if (asyncAware)
            {
                // This uses the same awaitable test as the start concern: a public GetAwaiter on
                // the declared return type.
                if (stopMethod.ReturnType.GetMethod("GetAwaiter") != null)
                {
                    // The await happens on a thread-pool task, so it does not resume on the
                    // caller's context, which is blocked in Wait. A failure surfaces as an
                    // AggregateException.
                    dynamic task = Task.Run(async () =>
                    {
                        dynamic awaitable = stopMethod.Invoke(target, null);
                        await awaitable;
                    });

                    task.Wait();

                    return;
                }
            }

            // Without async awareness, a returned task is neither awaited nor observed.
            stopMethod.Invoke(target, null);
        }

        /// <summary>
        /// Try set stop method invoked flag on the specified component model
        /// </summary>
        /// <param name="model">The component model</param>
        /// <returns>True if the flag is set successfully i.e. the component does not have the flag set yet, otherwise false if the component already has the flag set</returns>
        private bool TrySetStopMethodInvoked(ComponentModel model)
        {
            // The key includes the service type, so facilities for different service types keep
            // separate flags on the same model. For a type whose full name is App.IWorker, the key
            // is ServiceStarter<App.IWorker>.StopMethodInvoked.
            string stopMethodInvokedPropertyName = string.Format(CultureInfo.InvariantCulture, "ServiceStarter<{0}>.StopMethodInvoked", serviceType);
            // The cast to a nullable bool with a false default treats an absent entry as not yet
            // stopped.
            bool stopMethodInvoked = (bool?)model.ExtendedProperties[stopMethodInvokedPropertyName] ?? false;
            if (stopMethodInvoked)
            {
                return false;
            }

            // The flag is set before the stop method runs, so the model counts as stopped even if
            // that method throws.
            model.ExtendedProperties[stopMethodInvokedPropertyName] = true;
            return true;
        }
    }
}
