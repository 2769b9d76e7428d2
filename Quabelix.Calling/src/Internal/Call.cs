/*
 * Builds a call connector from the two legs and forwards PlaceCall, Disconnect and Dispose to it.
 * Both public events are relayed rather than exposed directly. The first local subscriber attaches
 * a handler to the connector's matching event, and removing the last one detaches it, so the
 * connector references this call only while someone listens. Relayed events are raised with this
 * call, not the connector, as sender.
 */
using System;
using Quabelix.Logging;

namespace Quabelix.Calling.Internal
{
  internal sealed class Call<TCallerLeg, TCalleeLeg, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    : ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo>, IDisposable
    where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
    where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
  {
    /// <summary>
    /// Created in the constructor and owned here: Dispose disposes it.
    /// </summary>
    private readonly ICallConnector<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callConnector;
    /// <summary>
    /// One lock serves both events, so each subscriber-list change and the attach or detach it
    /// triggers happen as one step.
    /// </summary>
    private readonly object eventLock = new object();

    public Call(
      TCallerLeg callerLeg, 
      TCalleeLeg calleeLeg, 
      ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints, 
      IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory,
      CorrelationContext correlationContext,
      ILogger logger,
      ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callConnectorFactory)
    {
      this.CallerLeg = callerLeg;
      this.CalleeLeg = calleeLeg;
      this.callConnector =
        callConnectorFactory.CreateCallConnector(callerLeg, calleeLeg, offerAnswerConstraints, mediaCallFactory, correlationContext, logger);
    }

    public event EventHandler<DisconnectEventArgs<TDisconnectInfo>> DisconnectInitiated
    {
      add
      {
        lock (this.eventLock)
        {
          // Despite the names, these flags only record whether any subscriber exists before and
          // after the change. For example, a first add goes false to true and attaches, while a
          // second add goes true to true and does nothing.
          var prevLen = this.DisconnectInitiatedEventSubscribers != null;
          this.DisconnectInitiatedEventSubscribers += value;
          var curLen = this.DisconnectInitiatedEventSubscribers != null;

          if (!prevLen && curLen)
          {
            this.callConnector.DisconnectInitiated += this.OnDisconnectInitiated;
          }
        }
      }

      remove
      {
        lock (this.eventLock)
        {
          var prevLen = this.DisconnectInitiatedEventSubscribers != null;
          // Removing a handler that was never added leaves the list unchanged, so no detach
          // happens.
          this.DisconnectInitiatedEventSubscribers -= value;
          var curLen = this.DisconnectInitiatedEventSubscribers != null;

          // With two subscribers removed one after another, only the second removal goes from
          // non-null to null and detaches.
          if (prevLen && !curLen)
          {
            this.callConnector.DisconnectInitiated -= this.OnDisconnectInitiated;
          }
        }
      }
    }

    public event EventHandler<DisconnectEventArgs<TDisconnectInfo>> CallLegsDisconnected
    {
      add
      {
        lock (this.eventLock)
        {
          var prevLen = this.CallLegsDisconnectedEventSubscribers != null;
          this.CallLegsDisconnectedEventSubscribers += value;
          var curLen = this.CallLegsDisconnectedEventSubscribers != null;

          // Same first-subscriber rule as DisconnectInitiated, applied to the connector's
          // legs-disconnected event.
          if (!prevLen && curLen)
          {
            this.callConnector.CallLegsDisconnected += this.OnCallLegsDisconnected;
          }
        }
      }

      remove
      {
        lock (this.eventLock)
        {
          var prevLen = this.CallLegsDisconnectedEventSubscribers != null;
          this.CallLegsDisconnectedEventSubscribers -= value;
          var curLen = this.CallLegsDisconnectedEventSubscribers != null;

          if (prevLen && !curLen)
          {
            this.callConnector.CallLegsDisconnected -= this.OnCallLegsDisconnected;
          }
        }
      }
    }

    /// <summary>
    /// Private backing events that hold the outside subscribers; the public accessors above are the
    /// only writers.
    /// </summary>
    private event EventHandler<DisconnectEventArgs<TDisconnectInfo>> DisconnectInitiatedEventSubscribers;
    private event EventHandler<DisconnectEventArgs<TDisconnectInfo>> CallLegsDisconnectedEventSubscribers;
    public TCallerLeg CallerLeg { get; }
    public TCalleeLeg CalleeLeg { get; }
    
    public void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer)
    {
      this.callConnector.PlaceCall(callerMediaEndpointConfig, callOffer);
    }

    public void Disconnect(DisconnectReason<TDisconnectInfo> disconnectReason)
    {
      if (disconnectReason == null)
      {
        throw new ArgumentNullException(nameof(disconnectReason));
      }

      this.callConnector.Disconnect(disconnectReason);
    }

    public void Dispose()
    {
      this.callConnector.Dispose();
    }

    private void OnDisconnectInitiated(object sender, DisconnectEventArgs<TDisconnectInfo> e)
    {
      // If the last subscriber was just removed, the null check skips the call.
      this.DisconnectInitiatedEventSubscribers?.Invoke(this, e);
    }

    private void OnCallLegsDisconnected(object sender, DisconnectEventArgs<TDisconnectInfo> e)
    {
      this.CallLegsDisconnectedEventSubscribers?.Invoke(this, e);
    }
  }
}
