/*
 * The outbound leg that a connector places the call on. The leg returns its media endpoint config
 * and answer, then configures the endpoint it is given, is told when media may flow, and reports
 * progress through events.
 */
using System;
using System.Threading.Tasks;
using Quabelix.Calling.Exceptions;
using Quabelix.Util;

namespace Quabelix.Calling.Internal
{
    internal interface ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
        : IDisposableEx
    {
        event EventHandler<EventArgs> MediaEndpointConfigured;
        event EventHandler<EventArgs> DisconnectInitiated;
        event EventHandler<EventArgs> Disconnecting;
        event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// CallConnector treats a thrown PlaceCallException as an expected failure and any other
        /// exception as unexpected; both end the callee leg.
        /// </summary>
        Task<(TMediaEndpointConfig mediaEndpointConfig, TCallAnswer callAnswer)> PlaceCallAsync(
            TCallOffer offer
        );

        void ConfigureMediaEndpoint(TMediaEndpoint mediaEndpoint);
        void MediaEndpointReadyToReceive();

        void Disconnect();
    }
}
