/*
 * Three factories build an MCU call, its client and its HTTP client. Each factory passes the one
 * below it into the object it creates, so a call can make its client and a client its HTTP client.
 * Every call and client gets a new reactor, and each created object gets a logger named after its
 * concrete type.
 */
using System.Net.Http;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;

namespace Quabelix.McuApi
{
    public class DefaultMcuCallFactory : IMcuCallFactory
    {
        private readonly IMiniReactorFactory reactorFactory;
        private readonly IMcuCallClientFactory clientFactory;
        private readonly ILoggerFactory loggerFactory;

        public DefaultMcuCallFactory(IMiniReactorFactory reactorFactory, IMcuCallClientFactory clientFactory, ILoggerFactory loggerFactory)
        {
            this.reactorFactory = reactorFactory;
            this.clientFactory = clientFactory;
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// The message handler goes to the call unchanged, and the factory keeps no reference to
        /// the call it returns.
        /// </summary>
        public IInternalMcuCall Create(string nodeAddress, string callId, string conf, string token, HttpMessageHandler messageHandler) =>
            new McuCall(nodeAddress, callId, conf, token, messageHandler, reactorFactory.Create(), clientFactory, loggerFactory.Create(typeof(McuCall)));

        /// <summary>
        /// The call has released its client when it went inactive; nothing else is held.
        /// </summary>
        public void Release(IInternalMcuCall mcuCall)
        {
        }
    }

    public class DefaultMcuCallClientFactory : IMcuCallClientFactory
    {
        private readonly IMiniReactorFactory reactorFactory;
        private readonly IMcuCallHttpClientFactory httpClientFactory;
        private readonly ILoggerFactory loggerFactory;

        public DefaultMcuCallClientFactory(IMiniReactorFactory reactorFactory, IMcuCallHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
        {
            this.reactorFactory = reactorFactory;
            this.httpClientFactory = httpClientFactory;
            this.loggerFactory = loggerFactory;
        }

        public IMcuCallClient Create(string nodeAddress, string callId, string conf, string token, HttpMessageHandler messageHandler) =>
            new McuCallClient(nodeAddress, callId, conf, token, messageHandler, reactorFactory.Create(), httpClientFactory, loggerFactory.Create(typeof(McuCallClient)));

        /// <summary>
        /// The client is cast back to McuCallClient and disposed, so any other IMcuCallClient
        /// implementation throws InvalidCastException here.
        /// </summary>
        public void Release(IMcuCallClient client) => ((McuCallClient)client).Dispose();
    }

    public class DefaultMcuCallHttpClientFactory : IMcuCallHttpClientFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public DefaultMcuCallHttpClientFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public IMcuCallHttpClient Create(HttpMessageHandler messageHandler) =>
            new McuCallHttpClient(messageHandler, loggerFactory.Create(typeof(McuCallHttpClient)));

        /// <summary>
        /// The same rule as the client factory: only a McuCallHttpClient can be released, and
        /// releasing it disposes it.
        /// </summary>
        public void Release(IMcuCallHttpClient client) => ((McuCallHttpClient)client).Dispose();
    }
}
