namespace Quabelix.Gateway.Signalling.HealthProbe
{
    using System;
    using System.Web.Http;
    using System.Web.Http.Dispatcher;
    using System.Web.Http.ExceptionHandling;
    using Quabelix.Logging;
    using Quabelix.Util.WebApi;
    using Quabelix.Util.WebApi.Logging;

    /// <summary>
    /// Configuration for the health probe process. Unlike the gateway service, it adds no
    /// authorization filter and no redaction.
    /// </summary>
    public class WebApiConfig
    {
        private readonly ILoggerFactory loggerFactory;

        public WebApiConfig(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public void Register(HttpConfiguration httpConfig)
        {
            // Wrap the default controller resolver to select only health probe controllers which have
            // health related routes.
            var controllerResolver = new FilteredHttpControllerTypeResolver(
                httpConfig.Services.GetHttpControllerTypeResolver(),
                t => typeof(ApiController).IsAssignableFrom(t)
                    && t.Namespace != null
                    && (t.Namespace == typeof(WebApiConfig).Namespace
                        || t.Namespace.StartsWith(typeof(WebApiConfig).Namespace + ".", StringComparison.Ordinal)));
            // The filter keeps only ApiController types in the health probe namespace, so other
            // controller assemblies loaded in this process are not routable.
            httpConfig.Services.Replace(typeof(IHttpControllerTypeResolver), controllerResolver);

            httpConfig.MapHttpAttributeRoutes();

            var loggingMessageHandlerCategory = string.Join(
                ".",
                this.GetType().Namespace,
                nameof(LoggingMessageHandler));
            var requestLogger = this.loggerFactory.Create(loggingMessageHandlerCategory);
            // Request logging here has no redactor, so request bodies are logged unchanged.
            httpConfig.MessageHandlers.Add(new LoggingMessageHandler(true, requestLogger));

            var exceptionLoggerCategory = string.Join(
                ".",
                this.GetType().Namespace,
                nameof(ExceptionLogger));
            var exceptionLogger = this.loggerFactory.Create(exceptionLoggerCategory);
            httpConfig.Services.Add(typeof(IExceptionLogger), new ExceptionLogger(exceptionLogger));
        }
    }
}
