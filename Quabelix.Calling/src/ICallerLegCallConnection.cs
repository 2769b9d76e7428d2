/*
 * Lets a caller leg report back to its call. It adds CallConnectedAck, which the callee-side
 * connection has no counterpart for.
 */
using System.Threading.Tasks;

namespace Quabelix.Calling
{
    public interface ICallerLegCallConnection<TDisconnectInfo>
    {
        void NotifyMediaEndpointConfigured();

        void CallConnectedAck();

        Task DisconnectAsync(DisconnectReason<TDisconnectInfo> disconnectReason);

        void NotifyFullyDisconnected();
    }
}
