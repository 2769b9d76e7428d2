/*
 * Callee side of a call. PlaceCallAsync receives a connection back to the call and the offer, and
 * asynchronously returns the callee's media endpoint config together with its answer. The other
 * methods set up media and disconnect.
 */
using System.Threading.Tasks;
using Quabelix.Calling.Internal;

namespace Quabelix.Calling
{
    public interface ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
        Task<(TMediaEndpointConfig Config, TCallAnswer Answer)> PlaceCallAsync(ICalleeLegCallConnection<TDisconnectInfo> callConnection, TCallOffer callOffer);

        void ConfigureMediaEndpoint(TMediaEndpoint mediaEndpoint);

        void MediaEndpointReadyToReceive();

        void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason);
    }
}
