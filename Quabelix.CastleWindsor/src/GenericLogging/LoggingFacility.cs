namespace Quabelix.CastleWindsor.GenericLogging
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Represents logging facility that you can plug to your WindsorContainer
    /// so that all the logging calls are directed to smth. defined by you.
    /// </summary>
    /// <typeparam name="TLogger">Type of your logger.</typeparam>
    /// <typeparam name="TLoggerFactoryInterface">Type of your logger factory interface.</typeparam>
    public class LoggingFacility<TLogger, TLoggerFactoryInterface> : LoggingFacility<TLogger>
        where TLogger : class
        where TLoggerFactoryInterface : class
    {
        /// <summary>
        /// Gets the <see cref="System.Type"/> of <typeparamref name="TLoggerFactoryInterface"/>.
        /// </summary>
        protected Type LoggerFactoryInterfaceType { get; } = typeof(TLoggerFactoryInterface);

        /// <summary>
        /// Specifies logger factory to use with logging facility.
        /// </summary>
        /// <typeparam name="TLoggerFactoryImpl">Logger factory to use.</typeparam>
        /// <returns>
        /// Instance of <see cref="LoggingFacility{TLogger}"/> which should be passed
        /// as an input parameter to <see cref="WindsorContainer.AddFacility{TFacility}(System.Action{TFacility})"/>
        /// method.
        /// </returns>
        public new LoggingFacility<TLogger> LogUsing<TLoggerFactoryImpl>()
            where TLoggerFactoryImpl : class, ILoggerFactory<TLogger>, TLoggerFactoryInterface, new()
        {
            return base.LogUsing<TLoggerFactoryImpl>();
        }

        /// <summary>
        /// Specifies logger factory to use with logging facility.
        /// </summary>
        /// <param name="loggerFactoryType">Type of the logger factory to use.</param>
        /// <returns>
        /// Instance of <see cref="LoggingFacility{TLogger}"/> which should be passed
        /// as an input parameter to <see cref="WindsorContainer.AddFacility{TFacility}(System.Action{TFacility})"/>
        /// method.
        /// </returns>
        /// <exception cref="ArgumentException">Logger factory type is not derived from <typeparamref name="TLoggerFactoryInterface"/>.</exception>
        public new LoggingFacility<TLogger> LogUsing(Type loggerFactoryType)
        {
            if (!this.LoggerFactoryInterfaceType.IsAssignableFrom(loggerFactoryType))
            {
                throw new ArgumentException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Logger factory type must be derived from {0}.",
                        this.LoggerFactoryInterfaceType));
            }

            return base.LogUsing(loggerFactoryType);
        }

        /// <summary>
        /// This method is called internally by WindsorContainer once container has been created
        /// and the facility has been added to the container.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            if (this.LoggerFactory != null)
            {
                this.Kernel.Register(
                    Castle.MicroKernel.Registration.Component
                          .For(this.LoggerFactoryInterfaceType)
                          .NamedAutomatically(this.LoggerFactoryInterfaceType.FullName)
                          .Instance(this.LoggerFactory));
            }
        }
    }
}
