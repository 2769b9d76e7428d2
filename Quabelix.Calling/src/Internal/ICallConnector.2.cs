/*
 * Joins a caller leg to a callee leg. PlaceCall starts the call and Disconnect tears both legs
 * down. The events report a teardown started inside the connector and the end of both legs.
 */
using System;

namespace Quabelix.Calling.Internal
{
    internal interface ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        : IDisposable
    {
        event EventHandler<EventArgs> DisconnectInitiated;
        event EventHandler<EventArgs> CallLegsDisconnected;

        void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer);
        void Disconnect();
    }
}
