using System;
using System.Net.Http;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;

namespace Quabelix.McuApi
{
    /// <summary>
    /// Builds the handler with the call, call client and HTTP client factories it needs; each call and
    /// each call client gets its own reactor.
    /// </summary>
    public class McuApiHandlerFactory : IMcuApiHandlerFactory
    {
        private readonly IMiniReactorFactory reactorFactory;
        private readonly ILoggerFactory loggerFactory;

        public McuApiHandlerFactory(IMiniReactorFactory reactorFactory, ILoggerFactory loggerFactory)
        {
            this.reactorFactory = reactorFactory;
            this.loggerFactory = loggerFactory;
        }

        public IMcuApiHandler Create(string localPublicIpAddress, int localHttpsPort, Func<HttpMessageHandler> createMessageHandler)
        {
            var httpClientFactory = new DefaultMcuCallHttpClientFactory(loggerFactory);
            var clientFactory = new DefaultMcuCallClientFactory(reactorFactory, httpClientFactory, loggerFactory);
            var callFactory = new DefaultMcuCallFactory(reactorFactory, clientFactory, loggerFactory);

            return new McuApiHandler(
                localPublicIpAddress,
                localHttpsPort,
                createMessageHandler,
                callFactory,
                loggerFactory.Create(typeof(McuApiHandler)));
        }
    }
}
