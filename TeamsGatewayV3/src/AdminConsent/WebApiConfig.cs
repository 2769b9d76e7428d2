using Quabelix.Logging;
using Quabelix.Util.WebApi;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using Quabelix.Util.WebApi.Logging;


namespace TeamsGatewayV3.AdminConsent
{
    public class WebApiConfig
    {
        readonly ILoggerFactory loggerFactory;

        public WebApiConfig(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public void Register(HttpConfiguration httpConfig)
        {
            // only register controllers in our assembly
            httpConfig.Services.Replace(typeof(IHttpControllerTypeResolver),
                new FilteredHttpControllerTypeResolver(httpConfig.Services.GetHttpControllerTypeResolver(), typeof(AdminConsentApiController).IsAssignableFrom));

            // Routes come only from the attributes, so each action needs a Route attribute to be
            // reachable.
            httpConfig.MapHttpAttributeRoutes();

            // add logging message handler
            var loggingMessageHandlerLogger = loggerFactory.Create(string.Join(".", GetType().Namespace, typeof(LoggingMessageHandler).Name));
            httpConfig.MessageHandlers.Add(new LoggingMessageHandler(true, loggingMessageHandlerLogger));

            // exception logger
            var exceptionLoggerLogger = loggerFactory.Create(string.Join(".", GetType().Namespace, typeof(ExceptionLogger).Name));
            // Added rather than replaced, so any exception loggers already registered keep running
            // too.
            httpConfig.Services.Add(typeof(IExceptionLogger), new ExceptionLogger(exceptionLoggerLogger));
        }
    }
}
