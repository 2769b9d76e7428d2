/*
 * Wraps calls to a service's InitAsync, StartAsync, StopAsync and Dispose with an info log before
 * the call, an info log on success and a fatal log with the exception on failure. All other calls
 * proceed untouched. For the async methods, the returned task is replaced by one that awaits the
 * original, logs the outcome and passes any exception on. Dispose is logged synchronously around
 * the call. Each message names the service by its ServiceName and implementation type.
 */
using System;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Quabelix.Logging;

namespace Quabelix.AppServices
{
    public class ServiceStartStopInterceptor : IInterceptor
    {
        public ServiceStartStopInterceptor(ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Used when no logger is supplied, so messages go to NullLogger.Instance.
        /// </summary>
        public ServiceStartStopInterceptor()
            : this(NullLogger.Instance)
        { }

        private ILogger Logger { get; }

        public void Intercept(IInvocation invocation)
        {
            if (invocation == null) {
                return;
            }

            if (!CanIntercept(invocation)) {
                invocation.Proceed();
                return;
            }

            var service = (IService)invocation.InvocationTarget;
            // TargetType is the type of the target object, so the description names the concrete
            // class.
            var serviceDescription = GetServiceDescription(service, invocation.TargetType);

            // Every name CanIntercept accepts has a case here, so each intercepted call proceeds
            // through one of the logging helpers.
            switch (invocation.Method.Name) {
                case nameof(IService.InitAsync):
                    ProceedWithAsyncInvocation(
                        invocation,
                        logBefore: $"Initializing service {serviceDescription}",
                        logAfterOnSuccess: $"Service {serviceDescription} initialized!",
                        logAfterOnFailure: $"Service {serviceDescription} failed to initialize!"
                    );
                    return;
                case nameof(IService.StartAsync):
                    ProceedWithAsyncInvocation(
                        invocation,
                        logBefore: $"Starting service {serviceDescription}",
                        logAfterOnSuccess: $"Service {serviceDescription} started!",
                        logAfterOnFailure: $"Service {serviceDescription} failed to start!"
                    );
                    return;
                case nameof(IService.StopAsync):
                    ProceedWithAsyncInvocation(
                        invocation,
                        logBefore: $"Stopping service {serviceDescription}",
                        logAfterOnSuccess: $"Service {serviceDescription} stopped!",
                        logAfterOnFailure: $"Service {serviceDescription} failed to stop!"
                    );
                    return;
                case nameof(IDisposable.Dispose):
                    ProceedWithSyncInvocation(
                        invocation,
                        logBefore: $"Disposing service {serviceDescription}",
                        logAfterOnSuccess: $"Service {serviceDescription} disposed!",
                        logAfterOnFailure: $"Service {serviceDescription} failed to dispose!"
                    );
                    return;
            }
        }

        /// <summary>
        /// Example: ServiceName "db" on type DbService gives 'db' (DbService), while a null or
        /// empty name gives just DbService.
        /// </summary>
        private static string GetServiceDescription(IService service, Type serviceType)
        {
            var serviceName = service.ServiceName;
            var typeName = serviceType.Name;
            return !string.IsNullOrEmpty(serviceName)
                ? $"'{serviceName}' ({typeName})"
                : typeName;
        }

        private static bool CanIntercept(IInvocation invocation)
        {
            // Names are compared ordinally with no check of parameters, so any overload or other
            // method with one of these names is intercepted.
            return
                string.Equals(invocation.Method.Name, nameof(IService.InitAsync), StringComparison.Ordinal) ||
                string.Equals(invocation.Method.Name, nameof(IService.StartAsync), StringComparison.Ordinal) ||
                string.Equals(invocation.Method.Name, nameof(IService.StopAsync), StringComparison.Ordinal) ||
                string.Equals(invocation.Method.Name, nameof(IDisposable.Dispose), StringComparison.Ordinal);
        }

        private void ProceedWithAsyncInvocation(
            IInvocation invocation,
            string logBefore,
            string logAfterOnSuccess,
            string logAfterOnFailure
        ) {
            Logger.Info(logBefore);

            Task returnValueTask;
            try {
                // A synchronous throw from Proceed is turned into a faulted task, so the caller
                // sees every failure through the returned task and the failure log still runs.
                invocation.Proceed();
                returnValueTask = (Task) invocation.ReturnValue;
            }
            catch (Exception ex) {
                returnValueTask = Task.FromException(ex);
            }

            // The caller receives the logging wrapper, not the original task; the wrapper
            // completes when the original does and rethrows its exception.
            invocation.ReturnValue = ChainToInvocationCompletedLoggingAsync(
                returnValueTask,
                invocationSuccessLoggingCallback: logOp => logOp.Message(logAfterOnSuccess),
                invocationFailureLoggingCallback: logOp => logOp.Message(logAfterOnFailure)
            );
        }

        private void ProceedWithSyncInvocation(
            IInvocation invocation,
            string logBefore,
            string logAfterOnSuccess,
            string logAfterOnFailure
        ) {
            Logger.Info(logBefore);

            try {
                invocation.Proceed();
            }
            catch (Exception ex) {
                // The failure is logged at fatal level with the exception, then rethrown
                // unchanged.
                Logger.Fatal().Message(logAfterOnFailure).Exception(ex).Write();
                throw;
            }

            Logger.Info(logAfterOnSuccess);
        }

        private async Task ChainToInvocationCompletedLoggingAsync(
            Task returnValueTask,
            Func<ILoggingOperation, ILoggingOperation> invocationSuccessLoggingCallback,
            Func<ILoggingOperation, ILoggingOperation> invocationFailureLoggingCallback
        ) {
            try {
                // ConfigureAwait(false) keeps the logging continuation off the caller's captured
                // context.
                await returnValueTask
                    .ConfigureAwait(continueOnCapturedContext: false);
                
                invocationSuccessLoggingCallback(Logger.Info()).Write();
            }
            catch (Exception ex) {
                // The callbacks only set the message, while the level is chosen here: info on
                // success and fatal on failure.
                invocationFailureLoggingCallback(Logger.Fatal()).Exception(ex).Write();
                throw;
            }
        }
    }
}
