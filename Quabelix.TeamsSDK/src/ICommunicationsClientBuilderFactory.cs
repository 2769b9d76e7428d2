/*
 * Hands out communications client builders for an app name and id, and takes them back through
 * Release.
 */
namespace Quabelix.TeamsSDK
{
    using Microsoft.Graph.Communications.Client;

    public interface ICommunicationsClientBuilderFactory
    {
        ICommunicationsClientBuilder Create(string appName, string appId);

        void Release(ICommunicationsClientBuilder commsClientBuilder);
    }
}
