/*
 * Lets a callee leg report back to its call: the media endpoint is configured, a disconnect is
 * requested, or the leg is fully disconnected.
 */
using System.Threading.Tasks;

namespace Quabelix.Calling
{
    public interface ICalleeLegCallConnection<TDisconnectInfo>
    {
        void NotifyMediaEndpointConfigured();

        Task DisconnectAsync(DisconnectReason<TDisconnectInfo> disconnectReason);

        void NotifyFullyDisconnected();
    }
}
