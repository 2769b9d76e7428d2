/*
 * The inbound leg of a connected call. It is given the answer or a rejection and its media
 * endpoint to configure, and is told when media may flow. It reports configuration, a connected
 * acknowledgement and disconnect progress through events.
 */
using System;
using Quabelix.Util;

namespace Quabelix.Calling.Internal
{
    internal interface ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        : IDisposableEx
    {
        event EventHandler<EventArgs> MediaEndpointConfigured;
        event EventHandler<EventArgs> DisconnectInitiated;
        event EventHandler<EventArgs> CallConnectedAck;
        event EventHandler<EventArgs> Disconnecting;
        event EventHandler<EventArgs> Disconnected;

        void CallAnswered(TCallAnswer answer);
        void CallRejected();
        void ConfigureMediaEndpoint(TMediaEndpoint mediaEndpoint);
        void MediaEndpointReadyToReceive();
        void Disconnect();
    }
}
