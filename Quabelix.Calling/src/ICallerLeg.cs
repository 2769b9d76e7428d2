/*
 * Caller side of a call. It learns of an answer, along with a connection back to the call, or of a
 * rejection; the router calls CallRejected whenever it cannot create the call.
 */
namespace Quabelix.Calling
{
    public interface ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
    {
        void CallAnswered(ICallerLegCallConnection<TDisconnectInfo> callConnection, TCallAnswer callAnswer);

        void CallRejected(DisconnectReason<TDisconnectInfo> disconnectReason);

        void ConfigureMediaEndpoint(TMediaEndpoint mediaEndpoint);

        void MediaEndpointReadyToReceive();

        void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason);
    }
}
