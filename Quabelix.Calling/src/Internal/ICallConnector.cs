/*
 * Internal counterpart of ICall, with the same PlaceCall, Disconnect, both events and IDisposable,
 * but without the CallerLeg and CalleeLeg properties.
 */
using System;

namespace Quabelix.Calling.Internal
{
    internal interface ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> : IDisposable
    {
        event EventHandler<DisconnectEventArgs<TDisconnectInfo>> DisconnectInitiated;

        event EventHandler<DisconnectEventArgs<TDisconnectInfo>> CallLegsDisconnected;

        void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer);

        void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason);
    }
}
