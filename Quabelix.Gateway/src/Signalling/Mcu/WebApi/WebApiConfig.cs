namespace Quabelix.Gateway.Signalling.Mcu.WebApi
{
    using System;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Dispatcher;
    using System.Web.Http.ExceptionHandling;
    using Quabelix.Logging;
    using Quabelix.Util.WebApi;
    using Quabelix.Util.WebApi.Logging;

    /// <summary>
    /// The <see cref="WebApiConfig"/> class is used to configure the Web API for the gateway.
    /// </summary>
    public class WebApiConfig
    {
        private readonly ILoggerFactory loggerFactory;

        public WebApiConfig(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// The <see cref="Register"/> method is used for configuring the method of the configuration object.
        /// </summary>
        /// <param name="httpConfig">The configuration object to configure.</param>
        public void Register(HttpConfiguration httpConfig)
        {
            // Wrap the default controller resolver to select only controllers which have MCU routes.
            // This is necessary in order to serve the endpoints from both a WebApi and a SignalR process
            // without reanming the actual routes. (Actually the WebApi endpoints could still be served
            // from the SignalR process, but they will not be invoked when the are called through the
            // exposed WebApi process.)
            var controllerResolver = new FilteredHttpControllerTypeResolver(
                httpConfig.Services.GetHttpControllerTypeResolver(),
                t => typeof(McuApiController).IsAssignableFrom(t));
            // Every controller not derived from McuApiController is hidden, so
            // PlatformCallController cannot be reached through this configuration.
            httpConfig.Services.Replace(typeof(IHttpControllerTypeResolver), controllerResolver);

            // Attribute routes are mapped after the resolver is replaced, so only routes on the
            // filtered controllers are used.
            httpConfig.MapHttpAttributeRoutes();

            var loggingMessageHandlerCategory = string.Join(
                ".",
                this.GetType().Namespace,
                nameof(LoggingMessageHandler));
            // The logger category is the namespace plus the handler name, so request logs can be
            // filtered apart from exception logs.
            var requestLogger = this.loggerFactory.Create(loggingMessageHandlerCategory);
            // The redactor removes MCU crypto keys from the logged requests and responses.
            httpConfig.MessageHandlers.Add(new LoggingMessageHandler(true, requestLogger, LoggingRedactors.RedactMCUCryptoKeys));

            var exceptionLoggerCategory = string.Join(
                ".",
                this.GetType().Namespace,
                nameof(ExceptionLogger));
            var exceptionLogger = this.loggerFactory.Create(exceptionLoggerCategory);
            // Add is used rather than Replace, so this logger runs alongside any loggers already
            // registered.
            httpConfig.Services.Add(typeof(IExceptionLogger), new ExceptionLogger(exceptionLogger));

            // This global filter requires an authenticated principal on every action; requests
            // without one are rejected with 401.
            httpConfig.Filters.Add(new System.Web.Http.AuthorizeAttribute());
        }
    }
}
