using System;
using System.Net.Http;

namespace Quabelix.McuApi
{
    public interface IMcuApiHandlerFactory
    {
        /// <summary>
        /// The address and port make the contact returned to the MCU; each call sends its requests
        /// through a handler made by <paramref name="createMessageHandler"/>.
        /// </summary>
        IMcuApiHandler Create(string localPublicIpAddress, int localHttpsPort, Func<HttpMessageHandler> createMessageHandler);
    }
}
