/*
 * Disposable call between a caller leg and a callee leg that carries a correlation context, raises
 * Disconnected, and is ended by Disconnect with a reason.
 */
using System;

using Quabelix.Calling;
using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling
{
    public interface IGatewayCall<out TCallerLeg, out TCalleeLeg> : IDisposable
        where TCallerLeg : ICallerLeg
        where TCalleeLeg : ICalleeLeg
    {
        event EventHandler<EventArgs> Disconnected;

        CorrelationContext CorrelationContext { get; }

        void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason);
    }
}
