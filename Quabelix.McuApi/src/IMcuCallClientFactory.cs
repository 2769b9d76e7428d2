/*
 * Builds a call client from node address, call id, conf, token and message handler, and takes it
 * back through Release.
 */
using System.Net.Http;

namespace Quabelix.McuApi
{
    public interface IMcuCallClientFactory
    {
        IMcuCallClient Create (string nodeAddress, string callId, string conf, string token, HttpMessageHandler messageHandler);
        void Release (IMcuCallClient client);
    }
}
