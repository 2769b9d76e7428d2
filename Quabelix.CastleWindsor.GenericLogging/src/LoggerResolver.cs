/*
 * Supplies loggers to components as the container builds them. When a dependency's type is exactly
 * the logger type, the shared factory creates a logger named after the component being built.
 */
using System.Diagnostics;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Context;

namespace Quabelix.CastleWindsor.GenericLogging
{
    public class LoggerResolver<TLogger> : ISubDependencyResolver where TLogger : class
    {
        private readonly ILoggerFactory<TLogger> loggerFactory;

        public LoggerResolver(ILoggerFactory<TLogger> loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver,
            ComponentModel model, DependencyModel dependency)
        {
            // Only an exact type match counts, so a dependency declared as a base type or
            // interface of TLogger is left to other resolvers.
            return dependency.TargetType == typeof (TLogger);
        }

        public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model,
            DependencyModel dependency)
        {
            Debug.Assert(CanResolve(context, contextHandlerResolver, model, dependency),
                "Resolve should only be called if CanResolve returned true");
            Debug.Assert(loggerFactory != null, "loggerFactory cannot be null");

            // Uses the implementation class rather than the service interface, so each component
            // gets a logger with its own name.
            return loggerFactory.Create(model.Implementation);
        }
    }
}
