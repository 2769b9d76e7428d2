/*
 * Creates an MCU call HTTP client over a given message handler and releases it afterwards.
 */
using System.Net.Http;

namespace Quabelix.McuApi
{
    public interface IMcuCallHttpClientFactory
    {
        IMcuCallHttpClient Create (HttpMessageHandler messageHandler);
        void Release (IMcuCallHttpClient client);
    }
}
