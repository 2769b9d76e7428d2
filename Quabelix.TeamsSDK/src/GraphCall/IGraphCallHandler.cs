/*
 * Receives the outcome of a call: acceptance passes the call and a delegate that deletes it
 * asynchronously, while rejection carries no data.
 */
namespace Quabelix.TeamsSDK.Graph.Call
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.Graph.Communications.Calls;

    public interface IGraphCallHandler
    {
        void CallAccepted(ICall call, Func<ICall, Task> deleteCallAsync);

        void CallRejected();
    }
}
