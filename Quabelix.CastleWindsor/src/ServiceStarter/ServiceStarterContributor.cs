/*
 * Lets a Castle Windsor facility start every component that implements a chosen service type, and
 * stop it again, by calling named parameterless methods on it. The facility's configuration
 * methods must be called before Init runs, because Init resolves the method names to MethodInfo
 * objects once. Init then adds a contributor that tags every later model and attaches start and
 * stop lifecycle concerns to the matching ones. A start trigger, created here unless the caller
 * supplied one, collects matching handlers as they are registered and resolves them when started.
 * An optional stop trigger collects the same handlers for an explicit shutdown.
 */
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.ModelBuilder;
using Castle.MicroKernel.Lifestyle;
using System;
using System.Globalization;
using Castle.MicroKernel.LifecycleConcerns;
using System.Reflection;

namespace Quabelix.CastleWindsor.ServiceStarter
{
    /// <summary>
    /// Internal handler for managing configuration of service models
    /// </summary>
    internal class ServiceStarterContributor : IContributeComponentModelConstruction
    {
        /// <summary>
        /// The service type
        /// </summary>
        private readonly Type serviceType;

        /// <summary>
        /// The service start method
        /// </summary>
        private readonly MethodInfo startMethod;

        /// <summary>
        /// The service stop method
        /// </summary>
        private readonly MethodInfo stopMethod;

        /// <summary>
        /// Indicates whether or not to await async methods
        /// </summary>
        private readonly bool asyncAware;

        /// <summary>
        /// Construct an instance of <see cref="ServiceStarterContributor"/>
        /// </summary>
        /// <param name="serviceType">The service type</param>
        /// <param name="startMethod">The service start method</param>
        /// <param name="stopMethod">The service stop method</param>
        public ServiceStarterContributor(Type serviceType, MethodInfo startMethod, MethodInfo stopMethod, bool asyncAware = false)
        {
            this.serviceType = serviceType;
            this.asyncAware = asyncAware;
            this.startMethod = startMethod;
            this.stopMethod = stopMethod;
        }

        /// <inheritdoc />
        public void ProcessModel(IKernel kernel, ComponentModel model)
        {
            // The interface check is done once per model, and its outcome is stored on the model
            // for this service type. The facility's IsService reads that stored outcome back when
            // the component is registered.
            bool isService = ServiceStarterUtil.ComponentModelImplementsServiceInterface(model, serviceType);
            ServiceStarterUtil.SetIsService(model, serviceType, isService);
            if (isService)
            {
                // Add appends the start concern, so it runs after any commission concerns already
                // on the model.
                model.Lifecycle.Add(new ServiceStarterStartConcern(kernel, startMethod, asyncAware));
                // AddFirst puts the stop concern ahead of the existing decommission concerns, so
                // the stop method runs before others such as the container's disposal.
                model.Lifecycle.AddFirst(new ServiceStarterStopConcern(kernel, serviceType, stopMethod, asyncAware));
            }
        }
    }

    /// <summary>
    /// A Castle Windsor facility for controlling the starting and stopping of services
    /// </summary>
    /// <typeparam name="TService">The type of the service</typeparam>
    public class ServiceStarterFacility<TService> : AbstractFacility
    {
        /// <summary>
        /// Default name of service start method
        /// </summary>
        private const string DefaultStartMethodName = "Start";

        /// <summary>
        /// Default name of service stop method
        /// </summary>
        private const string DefaultStopMethodName = "Stop";

        /// <summary>
        /// The type of the service
        /// </summary>
        private static Type ServiceType { get; } = typeof(TService);

        /// <summary>
        /// The name of the service start method used by the facility
        /// </summary>
        private string startMethodName = DefaultStartMethodName;

        /// <summary>
        /// The name of the service stop method used by the facility
        /// </summary>
        private string stopMethodName = DefaultStopMethodName;

        /// <summary>
        /// Indicates whether to await asynchronous methods
        /// </summary>
        private bool blockOnAsync;

        /// <summary>
        /// Start automatically or not
        /// </summary>
        private bool automaticallyTriggered = true;

        /// <summary>
        /// A start trigger that is used to control startup, or null
        /// </summary>
        private ServiceStarterStartTrigger startTrigger;

        /// <summary>
        /// A stop trigger that is used to control shutdown, or null
        /// </summary>
        private ServiceStarterStopTrigger stopTrigger;

        /// <summary>
        /// Use the specified service start method
        /// </summary>
        /// <param name="methodName">The name of the service start method to use</param>
        public void StartUsingMethod(string methodName)
        {
            // Both null and empty names throw here, so Init never looks up a blank method name.
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException("methodName");
            }

            // Init reads this name once when it runs, so a change made afterwards has no effect.
            startMethodName = methodName;
        }

        /// <summary>
        /// Use the specified service stop method
        /// </summary>
        /// <param name="methodName">The name of the service stop method to use</param>
        public void StopUsingMethod(string methodName)
        {
            if (string.IsNullOrEmpty(methodName))
            {
                throw new ArgumentNullException("methodName");
            }

            stopMethodName = methodName;
        }

        /// <summary>
        /// Set the trigger that will control the startup of the service
        /// </summary>
        /// <param name="startTrigger">The start trigger that will control the startup of the service</param>
        public void SetStartTrigger(ServiceStarterStartTrigger startTrigger)
        {
            // Supplying a trigger switches off automatic startup. Init then does not hook
            // RegistrationCompleted, and services start only when the caller calls Start on this
            // trigger.
            this.startTrigger = startTrigger ?? throw new ArgumentNullException("startTrigger");
            this.automaticallyTriggered = false;
        }

        /// <summary>
        /// Set the trigger that will control the shutdown of the service
        /// </summary>
        /// <param name="stopTrigger">The stop trigger that will control the shutdown of the service</param>
        public void SetStopTrigger(ServiceStarterStopTrigger stopTrigger)
        {
            // Unlike the start trigger, setting a stop trigger leaves startup unchanged. Init
            // later hands it the service type, the stop method and the async setting through
            // Configure.
            this.stopTrigger = stopTrigger ?? throw new ArgumentNullException("stopTrigger");
        }

        /// <summary>
        /// Block on asynchronous methods
        /// </summary>
        public void BlockOnAsyncMethods()
        {
            // The flag reaches both lifecycle concerns and the stop trigger. When it is set, start
            // and stop methods that return an awaitable are waited on before the call returns.
            this.blockOnAsync = true;
        }

        /// <inheritdoc />
        protected override void Init()
        {
            // GetMethod with Type.EmptyTypes only finds a public method that takes no arguments,
            // so an overload with parameters does not count. A missing method makes the facility
            // fail during setup rather than on the first resolve.
            MethodInfo startMethod = ServiceType.GetMethod(startMethodName, Type.EmptyTypes);
            if (startMethod == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No parameterless start method '{0}' on {1}!", startMethodName, ServiceType));
            }

            MethodInfo stopMethod = ServiceType.GetMethod(stopMethodName, Type.EmptyTypes);
            if (stopMethod == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No parameterless stop method '{0}' on {1}!", stopMethodName, ServiceType));
            }

            // The contributor is added before the triggers are wired, so every model built from
            // now on is tagged and given its concerns.
            Kernel.ComponentModelBuilder.AddContributor(new ServiceStarterContributor(ServiceType, startMethod, stopMethod, blockOnAsync));

            if (automaticallyTriggered)
            {
                // The trigger's constructor subscribes its own RegistrationCompleted handler
                // before the next line subscribes Start. Because handlers run in subscription
                // order, the trigger's flag is already set when Start runs.
                startTrigger = new ServiceStarterStartTrigger(Kernel);
                Kernel.RegistrationCompleted += (sender, e) => startTrigger.Start();
            }

            // Configure is the only place a stop trigger receives its settings, so calling Stop on
            // a trigger never passed to a facility throws.
            stopTrigger?.Configure(ServiceType, stopMethod, blockOnAsync);

            // A component is registered after the contributor has processed its model, so
            // IsService sees the tag that ProcessModel wrote.
            Kernel.ComponentRegistered += OnComponentRegistered;
        }

        /// <summary>
        /// Determine if a handler is a service
        /// </summary>
        /// <param name="handler">The handler</param>
        /// <returns>True if the handler is a service, otherwise false</returns>
        private static bool IsService(IHandler handler)
        {
            // This reads back the tag that the contributor stored on the model for this service
            // type.
            return ServiceStarterUtil.IsService(handler.ComponentModel, ServiceType);
        }

        /// <summary>
        /// Component registered handler
        /// </summary>
        /// <param name="key">Component key</param>
        /// <param name="handler">Component handler</param>
        private void OnComponentRegistered(string key, IHandler handler)
        {
            if (IsService(handler))
            {
                // startTrigger cannot be null here: Init creates one in automatic mode, and
                // SetStartTrigger only accepts a non-null one.
                this.startTrigger.AddHandler(handler);
                // The stop trigger is optional, so handlers are recorded there only when one was
                // set.
                this.stopTrigger?.AddHandler(handler);
            }
        }
    }
}
