/*
 * A container facility that, when initialised, builds one logger factory from a chosen type and
 * registers it as an instance. It also registers a logger named "Default" and adds the resolver
 * that gives each component its own logger. LogUsing must be called before Init runs, because Init
 * reads the chosen type; without it nothing is registered. The two-argument variant also registers
 * the same factory under a caller-chosen interface. A factory instance handed to LogUsing is
 * registered as it is.
 */
using System;
using System.Reflection;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.Registration;

namespace Quabelix.CastleWindsor.GenericLogging
{
    public class LoggingFacility<TLogger, TLoggerFactoryInterface> : LoggingFacility<TLogger>
        where TLogger : class
        where TLoggerFactoryInterface : class
    {
        /// <summary>
        /// Hides the base property, so base.Init still registers ILoggerFactory&lt;TLogger&gt;,
        /// while the Init below uses the custom interface.
        /// </summary>
        protected new Type LoggerFactoryInterfaceType { get; } = typeof(TLoggerFactoryInterface);

        public new LoggingFacility<TLogger> LogUsing<TLoggerFactoryImpl>()
            where TLoggerFactoryImpl : class, ILoggerFactory<TLogger>, TLoggerFactoryInterface, new()
        {
            return base.LogUsing<TLoggerFactoryImpl>();
        }

        public new LoggingFacility<TLogger> LogUsing(Type loggerFactoryType)
        {
            // IsAssignableFrom(null) is false, so a null argument throws ArgumentException here
            // before the base null check runs.
            if (!LoggerFactoryInterfaceType.IsAssignableFrom(loggerFactoryType))
            {
                throw new ArgumentException(string.Format("Logger factory type must be derived from {0}.", LoggerFactoryInterfaceType));
            }

            return base.LogUsing(loggerFactoryType);
        }

        protected override void Init()
        {
            base.Init();

            // This is null when base.Init returned early; otherwise the same instance is
            // registered again under the custom interface.
            if (LoggerFactory != null)
            {
                Kernel.Register(Component.For(LoggerFactoryInterfaceType)
                    .NamedAutomatically(LoggerFactoryInterfaceType.FullName)
                    .Instance(LoggerFactory));
            }
        }
    }

    public class LoggingFacility<TLogger> : AbstractFacility where TLogger : class
    {
        protected Type LoggerFactoryInterfaceType { get; } = typeof(ILoggerFactory<TLogger>);

        protected Type LoggerFactoryImplType { get; set; }
        protected ILoggerFactory<TLogger> LoggerFactory { get; set; }

        public LoggingFacility<TLogger> LogUsing<TLoggerFactoryImpl>()
            where TLoggerFactoryImpl : class, ILoggerFactory<TLogger>, new()
        {
            LoggerFactoryImplType = typeof (TLoggerFactoryImpl);
            return this;
        }

        public LoggingFacility<TLogger> LogUsing(Type loggerFactoryType)
        {
            LoggerFactoryImplType = loggerFactoryType ?? throw new ArgumentNullException("loggerFactoryType");
            return this;
        }

        public LoggingFacility<TLogger> LogUsing(ILoggerFactory<TLogger> loggerFactory)
        {
            LoggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            return this;
        }

        protected override void Init()
        {
            LoggerFactory = LoggerFactory ?? CreateLoggerFactory();

            // No factory type or instance was chosen, so nothing is registered.
            if (LoggerFactory == null)
            {
                return;
            }

            Kernel.Register(Component.For(LoggerFactoryInterfaceType)
                .NamedAutomatically(LoggerFactoryInterfaceType.FullName)
                .Instance(LoggerFactory));

            // Serves direct resolution of TLogger with a logger named "Default".
            Kernel.Register(Component.For<TLogger>()
                .NamedAutomatically(typeof(TLogger).FullName+".default")
                .Instance(LoggerFactory.Create("Default"))
                );
            
            // Holds the factory created above, so all per-component loggers come from that one
            // instance.
            Kernel.Resolver.AddSubResolver(new LoggerResolver<TLogger>(LoggerFactory));
        }

        private ILoggerFactory<TLogger> CreateLoggerFactory()
        {
            if (LoggerFactoryImplType == null)
            {
                return null;
            }

            // Checked first, so a type without a public parameterless constructor gets a clear
            // message.
            var defaultConstructor = LoggerFactoryImplType.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public, null,
                Type.EmptyTypes, null);
            if (defaultConstructor == null)
            {
                var message = string.Format(
                    "Type {0} does not have a public default constructor and could not be instantiated.",
                    LoggerFactoryImplType.FullName);
                throw new InvalidOperationException(message);
            }

            try
            {
                // A type from the non-generic LogUsing that lacks ILoggerFactory<TLogger> fails
                // this cast, and the failure is wrapped below.
                return (ILoggerFactory<TLogger>)Activator.CreateInstance(LoggerFactoryImplType);
            }
            catch (Exception ex)
            {
                var message = string.Format("Could not instantiate {0}.", LoggerFactoryImplType.FullName);
                throw new Exception(message, ex);
            }
        }
    }
}
