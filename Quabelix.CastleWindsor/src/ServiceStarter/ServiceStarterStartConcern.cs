/*
 * Runs a service's start method each time the container commissions a new instance of a matching
 * component. Apply first wraps the instance in a kernel proxy, so the call passes through the
 * model's interceptors, and then invokes the start method by reflection. With async awareness on,
 * an awaitable result is waited on before Apply returns, so the resolve that triggered the
 * commission does not finish until startup has completed.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;
using System.Reflection;
using System.Threading.Tasks;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    /// <summary>
    /// Internal handler for starting services
    /// </summary>
    internal class ServiceStarterStartConcern : ICommissionConcern
    {
        /// <summary>
        /// The service `start' method
        /// </summary>
        private readonly MethodInfo startMethod;

        /// <summary>
        /// Indicates whether or not to await async methods
        /// </summary>
        private readonly bool asyncAware;

        /// <summary>
        /// The kernel
        /// </summary>
        private IKernel Kernel { get; }

        /// <summary>
        /// Construct an instance of <see cref="ServiceStarterStartConcern"/>
        /// </summary>
        /// <param name="kernel">The Windsor kernel</param>
        /// <param name="startMethod">The service `start' method</param>
        /// <param name="asyncAware">A boolean value indicating whether to await async methods or not</param>
        public ServiceStarterStartConcern(IKernel kernel, MethodInfo startMethod, bool asyncAware)
        {
            this.Kernel = kernel;
            this.startMethod = startMethod;
            this.asyncAware = asyncAware;
        }

        /// <inheritdoc />
        public void Apply(ComponentModel model, object component)
        {
            CreationContext context = CreationContext.CreateEmpty();
            object proxy = this.Kernel.ProxyFactory.Create(this.Kernel, component, model, context);
            InvokeStartMethod(proxy);
        }

        /// <summary>
        /// Invokes the service start method
        /// </summary>
        /// <param name="target">The object instance on which to invoke the service start method</param>
        private void InvokeStartMethod(object target)
        {
            if (asyncAware)
            {
                // Any return type with a public GetAwaiter method counts as awaitable, such as
                // Task or ValueTask. The dynamic await below binds to that awaiter at run time.
                if (startMethod.ReturnType.GetMethod("GetAwaiter") != null)
                {
                    // The wait runs the invocation on the thread pool and blocks with Wait. The
                    // await therefore resumes on a pool thread rather than on the caller's
                    // synchronization context, which is blocked in Wait. A failure surfaces as an
                    // AggregateException.
                    dynamic task = Task.Run(async () =>
                    {
                        dynamic awaitable = startMethod.Invoke(target, null);
                        await awaitable;
                    });

                    task.Wait();

                    return;
                }
            }

            // This is reached for synchronous methods, and also whenever async awareness is off.
            // In that case a returned task is neither waited on nor observed here.
            startMethod.Invoke(target, null);
        }
    }
}
