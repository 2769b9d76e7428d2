/*
 * Has the same shape as the client factory, but creates and releases internal calls that expose
 * Inactive, Ack and Events.
 */
using System.Net.Http;

namespace Quabelix.McuApi
{
    public interface IMcuCallFactory
    {
        IInternalMcuCall Create (string nodeAddress, string callId, string conf, string token, HttpMessageHandler messageHandler);
        void Release (IInternalMcuCall mcuCall);
    }
}
