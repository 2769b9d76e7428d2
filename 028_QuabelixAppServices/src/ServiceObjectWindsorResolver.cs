/*
 * Collects the kernel handlers of components flagged as services of TService as they are
 * registered, then resolves all of them on demand and releases them one by one. Registration
 * tracking stops at the first resolve. During resolution a creation hook records each created
 * instance of a tracked component and maps it to its model, and release later uses that map to
 * find the model. Dispose detaches both kernel hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder.Inspectors;
using Quabelix.AppServices.Internal;

namespace Quabelix.AppServices
{
    public sealed class ServiceObjectWindsorResolver<TService> : IServiceObjectResolver, IDisposable
        where TService : IService
    {
        public ServiceObjectWindsorResolver(IKernel kernel)
        {
            Kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
            kernel.ComponentRegistered += Kernel_ComponentRegistered;
        }

        private IKernel Kernel { get; }

        private Type ServiceType { get; } = typeof(TService);

        private List<IHandler> Handlers { get; } = new List<IHandler>();

        private List<object> ResolvedServiceInstances { get; } = new List<object>();

        private Dictionary<object, ComponentModel> ComponentMap { get; } = new Dictionary<object, ComponentModel>();

        public void Dispose()
        {
            Kernel.ComponentRegistered -= Kernel_ComponentRegistered;
            Kernel.ComponentCreated -= Kernel_ComponentCreated;
        }

        public object[] ResolveServiceObjects()
        {
            // Unsubscribing here means handlers registered after the first call are not tracked.
            Kernel.ComponentRegistered -= Kernel_ComponentRegistered;
            Kernel.ComponentCreated += Kernel_ComponentCreated;

            try {
                var resolvedInstances = new List<object>();
                foreach (var handler in Handlers) {
                    // The context asks for the instance as ServiceType, with no extra arguments or
                    // parent context.
                    var context = new Castle.MicroKernel.Context.CreationContext(handler, Kernel.ReleasePolicy, ServiceType, null, null, null);
                    object instance;
                    try {
                        instance = handler.Resolve(context);
                    }
                    catch (Exception) {
                        // On a failed resolve, instances from this call are released newest first
                        // before the exception propagates: with handlers A, B and C and C failing,
                        // B is released and then A.
                        foreach (var prevInstance in Enumerable.Reverse(resolvedInstances)) {
                            ReleaseServiceObject(prevInstance);
                        }

                        throw;
                    }

                    resolvedInstances.Add(instance);
                }
            }
            finally {
                // The creation hook is removed even on failure, so instances created later by
                // other resolves are not recorded.
                Kernel.ComponentCreated -= Kernel_ComponentCreated;
            }

            // The result comes from the creation hook's list, not from resolvedInstances, and that
            // list keeps growing across calls.
            return ResolvedServiceInstances.ToArray();
        }

        public void ReleaseServiceObject(object instance)
        {
            if (instance == null) {
                throw new ArgumentNullException(nameof(instance));
            }

            if (!ComponentMap.TryGetValue(instance, out var model)) {
                throw new ArgumentException("Attempted to release an object that was not previously resolved", nameof(instance));
            }
            
            // Disposable implementations are disposed directly here, and removing the
            // DisposalConcern changes the shared model, so the removal also holds for every later
            // instance of that component.
            var hasDisposeConcern = typeof(IDisposable).IsAssignableFrom(model.Implementation);
            if (hasDisposeConcern) {
                // To prevent calling Dispose more than once in case of failure somewhere in Kernel.ReleaseComponent
                var concerns = model.Lifecycle.DecommissionConcerns.OfType<Castle.MicroKernel.LifecycleConcerns.DisposalConcern>().ToList();
                foreach (var concern in concerns) {
                    model.Lifecycle.Remove(concern);
                }

                ((IDisposable) instance).Dispose();
            }

            Kernel.ReleaseComponent(instance);
        }

        private void Kernel_ComponentRegistered(string key, IHandler handler)
        {
            var model = handler.ComponentModel;
            if (ServiceControllerUtil.IsService(model, ServiceType)) {
                Handlers.Add(handler);
            }
        }

        private void Kernel_ComponentCreated(ComponentModel model, object instance)
        {
            // Matching is by model reference, so dependencies created while resolving a service
            // are not recorded.
            var isTargetComponent = Handlers.Any(x => x.ComponentModel == model);
            if (isTargetComponent) {
                ResolvedServiceInstances.Add(instance);
                ComponentMap.Add(instance, model);
            }
        }
    }
}
