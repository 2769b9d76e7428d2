/*
 * Describes a call that joins a caller leg and a callee leg. PlaceCall starts the call with the
 * caller's media endpoint config and offer, Disconnect ends it, and two events report each
 * disconnect stage.
 */
using System;

namespace Quabelix.Calling
{
    public interface ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo> : IDisposable
    {
        event EventHandler<DisconnectEventArgs<TDisconnectInfo>> DisconnectInitiated;

        event EventHandler<DisconnectEventArgs<TDisconnectInfo>> CallLegsDisconnected;

        TCallerLeg CallerLeg { get; }

        TCalleeLeg CalleeLeg { get; }

        void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer);

        void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason);
    }
}
