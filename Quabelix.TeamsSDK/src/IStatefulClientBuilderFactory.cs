/*
 * Interface for getting a stateful client builder for an app name and id, and releasing it later.
 */
using Microsoft.Graph.StatefulClient;

namespace Quabelix.TeamsSDK
{
    public interface IStatefulClientBuilderFactory
    {
        IStatefulClientBuilder Create(string appName, string appId);
        void Release(IStatefulClientBuilder statefulClientBuilder);
    }
}
