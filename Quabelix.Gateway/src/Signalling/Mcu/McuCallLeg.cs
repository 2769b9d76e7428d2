/*
 * Drives one gateway-to-MCU call leg through a flags-based state machine: it waits for the caller
 * side to answer, sets up the media endpoint, connects, and finally disconnects. Each public
 * method and each handler for the MCU call's events posts its work to the reactor, and every read
 * or change of the state machine happens inside those posted callbacks. The expected order is
 * CallAnswered, then ConfigureMediaEndpoint, then MediaEndpointReadyToReceive. Roster, recording,
 * lobby and transcription updates that arrive between answer and connect are held and sent once
 * connected. A rejection or a disconnect from either side closes the MCU call and the caller
 * connection as far as the current state allows, then raises Inactive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;
using Quabelix.McuApi;
using Quabelix.McuApi.Protocol;
using Quabelix.PmxSharp;
using Quabelix.Threading.Tasks;
using Quabelix.Util;

using IRtpMediaEndpoint = Quabelix.Gateway.Media.Pmx.IRtpMediaEndpoint;
using IMediaEndpoint = Quabelix.Gateway.Media.Pmx.IMediaEndpoint;
using CorrelationContext = Quabelix.Calling.CorrelationContext;

namespace Quabelix.Gateway.Signalling.Mcu
{
  /// <summary>
  /// Represents a call leg between the gateway and a Mcu.
  /// </summary>
  public class McuCallLeg : IInternalMcuCallLeg
  {
    #region State

    /// <summary>
    /// Each value is a single bit, so states can be combined into masks and one check can cover
    /// several states. WaitingForAnswerAndDisconnected marks a leg that was disconnected before
    /// CallAnswered arrived, so the late answer can still be torn down.
    /// </summary>
    [Flags]
    private enum State
    {
      None,
      WaitingForAnswer = 1,
      WaitingForAnswerAndDisconnected = 2,
      WaitingForMediaEndpoint = 4,
      WaitingForMediaEndpointReady = 8,
      Connected = 16,
      Disconnected = 32,
      /// <summary>
      /// Every bit except the two disconnected ones, so as a mask it covers WaitingForAnswer, both
      /// media-endpoint waits and Connected.
      /// </summary>
      NotDisconnected = ~(WaitingForAnswerAndDisconnected | Disconnected)
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    public McuCallLeg(IMcuCall mcuCall, MediaData remoteMedia, CorrelationContext correlationContext, IOfferAnswerFactory offerAnswerFactory, IMiniReactor reactor, ILogger logger)
    {
      this.mcuCall = mcuCall;
      this.remoteMedia = remoteMedia;
      CorrelationContext = correlationContext;
      this.offerAnswerFactory = offerAnswerFactory;
      this.reactor = reactor;
      Logger = logger;
      // These subscriptions are removed by UnsubscribeFromMcuCallEvents on rejection, local
      // disconnect or MCU disconnect, so later MCU events are no longer forwarded to this leg's
      // handlers.
      this.mcuCall.Connected += OnMcuCallConnected;
      this.mcuCall.Disconnected += OnMcuCallDisconnected;
      this.mcuCall.PresentationStart += OnMcuCallPresentationStart;
      this.mcuCall.PresentationStop += OnMcuCallPresentationStop;
      this.mcuCall.RosterUpdated += OnMcuCallRosterUpdated;
    }

    #endregion

    #region Events

    /// <summary>
    /// The Mcu has started a presentation.
    /// </summary>
    public event EventHandler<EventArgs>? PresentationStart;

    /// <summary>
    /// The Mcu has stopped a presentation. 
    /// </summary>
    public event EventHandler<EventArgs>? PresentationStop;

    /// <summary>
    /// The leg is now inactive.
    /// </summary>
    public event EventHandler<EventArgs>? Inactive;

    /// <summary>
    /// A roster update has arrived.
    /// </summary>
    public event EventHandler<RosterUpdatedEventArgs>? RosterUpdated;

    #endregion
    
    #region Properties

    private ILogger Logger { get; }
    private CorrelationContext CorrelationContext { get; }

    #endregion

    #region ICallerLeg Interface

    /// <summary>
    /// The call has been answered. The provided media answer describes how a call should be established.
    /// </summary>
    /// <param name="callConnection">The call connection for this leg.</param>
    /// <param name="mediaAnswer">The media answer.</param>
    public void CallAnswered(ICallerLegCallConnection<DisconnectInfo> callConnection, MediaAnswer mediaAnswer)
    {
      // Called from worker thread
      reactor.Run(async () =>
      {
        // Normal path: keep the connection and answer, which ConfigureMediaEndpoint reads, and
        // wait for the media endpoint.
        if (fsm.TryTransitionState(State.WaitingForAnswer, State.WaitingForMediaEndpoint))
        {
          // This leg has now been answered
          this.callConnection = callConnection;
          this.mediaAnswer = mediaAnswer;
        }
        else if (fsm.TryTransitionState(State.WaitingForAnswerAndDisconnected, State.Disconnected))
        {
          // This leg has now been answered after a disconnect has occurred on the call connection
          await callConnection.DisconnectAsync(firstDisconnectReason!).ConfigureAwait(false);
          // The connection is reported fully disconnected only after its DisconnectAsync
          // completes. The reason used was saved by Disconnect or OnMcuCallDisconnected when they
          // moved the leg into WaitingForAnswerAndDisconnected.
          callConnection.NotifyFullyDisconnected();
          SetInactive();
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          // Unexpected
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(CallAnswered))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// The call has been rejected.
    /// </summary>
    /// <param name="disconnectReason">The reason for the rejection.</param>
    public void CallRejected(DisconnectReason<DisconnectInfo> disconnectReason)
    {
      // Called from worker thread
      reactor.Run(async () =>
      {
        Logger.Info()
              .Message("Rejecting Mcu call")
              .Add("state", fsm.CurrentState)
              .SetCorrelationContext(CorrelationContext)
              .Write();

        // Handlers are removed before any teardown, so later MCU events are no longer forwarded to
        // this leg.
        UnsubscribeFromMcuCallEvents();

        // Rejected before any disconnect: the MCU call is still up, so it is disconnected with the
        // rejection's message text.
        if (fsm.TryTransitionState(State.WaitingForAnswer, State.Disconnected))
        {
          await mcuCall.DisconnectAsync(GetReasonStringFromDisconnectReason(disconnectReason)).ConfigureAwait(false);
          SetInactive();
        }
        else if (fsm.TryTransitionState(State.WaitingForAnswerAndDisconnected, State.Disconnected))
        {
          // The MCU side has already disconnected and no caller connection was ever stored, so
          // only Inactive is raised.
          SetInactive();
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(CallRejected))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// Configure the media endpoint for this call leg.
    /// </summary>
    /// <param name="mediaEndpoint">The media endpoint.</param>
    public void ConfigureMediaEndpoint(IMediaEndpoint mediaEndpoint)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        // Runs after CallAnswered, which supplied mediaAnswer and callConnection. A fresh
        // offer/answer helper, given the answer's receive and send video stream counts, builds the
        // local media, applies the remote media to the endpoint, and is then released back to the
        // factory.
        if (fsm.TryTransitionState(State.WaitingForMediaEndpoint, State.WaitingForMediaEndpointReady))
        {
          var offerAnswer = offerAnswerFactory.Create(mediaAnswer!.NumVideoRecvStreams, mediaAnswer!.NumVideoSendStreams);

          // The cast throws InvalidCastException if the endpoint is not an RTP endpoint.
          rtpMediaEndpoint = (IRtpMediaEndpoint) mediaEndpoint;

          // The local media is kept for MediaEndpointReadyToReceive, which passes it to Accept on
          // the MCU call.
          localMedia = offerAnswer.CreateLocalMedia(rtpMediaEndpoint);
          offerAnswer.ProcessRemoteMedia(remoteMedia!, rtpMediaEndpoint);

          offerAnswerFactory.Release(offerAnswer);

          // The caller side now knows the endpoint is configured; the leg waits for
          // MediaEndpointReadyToReceive.
          callConnection!.NotifyMediaEndpointConfigured();
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(ConfigureMediaEndpoint))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// The media endpoint is ready to receive data.
    /// </summary>
    public void MediaEndpointReadyToReceive()
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        // Accepts the MCU call first, then sends what was held while waiting. Every queued roster
        // update goes out in arrival order, followed by the latest recording, lobby and
        // transcription values, each cleared once sent.
        if (fsm.TryTransitionState(State.WaitingForMediaEndpointReady, State.Connected))
        {
          mcuCall!.Accept(localMedia!);

          while (pendingRosterUpdates.Count > 0)
          {
            mcuCall.SendRosterUpdate(pendingRosterUpdates.Dequeue());
          }

          if (pendingRecordingStatus.HasValue)
          {
            mcuCall.SendRecordingStateUpdate(pendingRecordingStatus.Value);
            pendingRecordingStatus = null;
          }

          if (pendingLobbyStatus.HasValue)
          {
            mcuCall.SendLobbyStateUpdate(pendingLobbyStatus.Value);
            pendingLobbyStatus = null;
          }

          if (pendingTranscriptionStatus.HasValue)
          {
            mcuCall.SendTranscriptionStateUpdate(pendingTranscriptionStatus.Value);
            pendingTranscriptionStatus = null;
          }
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(MediaEndpointReadyToReceive))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// Disconnect this call leg.
    /// </summary>
    /// <param name="disconnectReason">The reason for the disconnect.</param>
    public void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason)
    {
      // Called from worker thread
      reactor.Run(async () =>
      {
        Logger.Debug()
              .Message("Disconnecting Mcu call")
              .Add("state", fsm.CurrentState)
              .SetCorrelationContext(CorrelationContext)
              .Write();

        // Handlers are removed first so later MCU events are no longer forwarded to this leg.
        UnsubscribeFromMcuCallEvents();

        // This check must come before the NotDisconnected one, because the WaitingForAnswer bit is
        // also inside that mask and callConnection is not yet set in this state. Only the MCU call
        // is disconnected here; CallAnswered later closes the connection with the saved reason.
        if (fsm.TryTransitionState(State.WaitingForAnswer, State.WaitingForAnswerAndDisconnected))
        {
          firstDisconnectReason = disconnectReason;

          await mcuCall.DisconnectAsync(GetReasonStringFromDisconnectReason(disconnectReason)).ConfigureAwait(false);
        }
        else if (fsm.TryTransitionState(State.NotDisconnected, State.Disconnected))
        {
          firstDisconnectReason = disconnectReason;

          // From any later live state, both sides are torn down in order: the caller connection,
          // then the MCU call. The connection is then reported fully disconnected and Inactive is
          // raised.
          await callConnection!.DisconnectAsync(firstDisconnectReason).ConfigureAwait(false);

          await mcuCall.DisconnectAsync(GetReasonStringFromDisconnectReason(disconnectReason)).ConfigureAwait(false);

          callConnection.NotifyFullyDisconnected();
          SetInactive();
        }
      });
    }

    /// <summary>
    /// Send a roster update to the Mcu.
    /// </summary>
    /// <param name="rosterUpdate">The roster update.</param>
    public void SendRosterUpdate(RosterUpdate rosterUpdate)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        // While connected the update goes straight to the MCU. During either media-endpoint wait
        // it is queued, so every update is kept in order. Otherwise it is neither sent nor kept.
        if (fsm.CurrentStateIs(State.Connected))
        {
          mcuCall.SendRosterUpdate(rosterUpdate);
        }
        else if (fsm.CurrentStateIs(State.WaitingForMediaEndpoint | State.WaitingForMediaEndpointReady))
        {
          pendingRosterUpdates.Enqueue(rosterUpdate);
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(SendRosterUpdate))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// Inform the Mcu that the recording state has changed.
    /// </summary>
    /// <param name="isRecorded">Whether or not the call is being recorded.</param>
    public void SendRecordingStateUpdate(bool isRecorded)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          mcuCall.SendRecordingStateUpdate(isRecorded);
        }
        else if (fsm.CurrentStateIs(State.WaitingForMediaEndpoint | State.WaitingForMediaEndpointReady))
        {
          // Only the latest value is kept: true then false while waiting leaves false to be sent
          // once connected.
          pendingRecordingStatus = isRecorded;
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(SendRecordingStateUpdate))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// Inform the Mcu that the lobby state has changed.
    /// </summary>
    /// <param name="isInLobby">Whether or not the call is in lobby state.</param>
    public void SendLobbyStateUpdate(bool isInLobby)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          mcuCall.SendLobbyStateUpdate(isInLobby);
        }
        else if (fsm.CurrentStateIs(State.WaitingForMediaEndpoint | State.WaitingForMediaEndpointReady))
        {
          // As with recording, only the last lobby value set while waiting is sent.
          pendingLobbyStatus = isInLobby;
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(SendLobbyStateUpdate))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    /// <summary>
    /// Inform the Mcu that the transcription state has changed.
    /// </summary>
    /// <param name="isTranscribing">Whether or not the call is being transcribed.</param>
    public void SendTranscriptionStateUpdate(bool isTranscribing)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          mcuCall.SendTranscriptionStateUpdate(isTranscribing);
        }
        else if (fsm.CurrentStateIs(State.WaitingForMediaEndpoint | State.WaitingForMediaEndpointReady))
        {
          // As with recording, only the last transcription value set while waiting is sent.
          pendingTranscriptionStatus = isTranscribing;
        }
        else if (fsm.CurrentStateIs(~State.Disconnected))
        {
          Logger.Warn()
                .Message("Unexpected state")
                .Add("Method", nameof(SendTranscriptionStateUpdate))
                .Add("State", fsm.CurrentState)
                .SetCorrelationContext(CorrelationContext)
                .Write();
        }
      });
    }

    #endregion

    #region Private Routines

    /// <summary>
    /// Reduces a reason to its Message text, the form mcuCall.DisconnectAsync takes here.
    /// </summary>
    private static string GetReasonStringFromDisconnectReason(DisconnectReason<DisconnectInfo> disconnectReason)
    {
      return disconnectReason.Message;
    }

    private void OnMcuCallDisconnected(object? sender, McuCallDisconnectedEventArgs e)
    {
      // Called from worker thread
      reactor.Run(async () =>
      {
        Logger.Debug()
              .Message("Mcu call disconnected")
              .Add("state", fsm.CurrentState)
              .SetCorrelationContext(CorrelationContext)
              .Write();

        UnsubscribeFromMcuCallEvents();

        // A fixed text is used when the MCU gives no reason.
        var disconnectReason = new DisconnectReason<DisconnectInfo>(e.DisconnectReason ?? "MCU call disconnected");

        // Disconnected by the MCU before the answer: only the reason is recorded, and CallAnswered
        // or CallRejected finishes the teardown later.
        if (fsm.TryTransitionState(State.WaitingForAnswer, State.WaitingForAnswerAndDisconnected))
        {
          firstDisconnectReason = disconnectReason;
        }
        else if (fsm.TryTransitionState(State.NotDisconnected, State.Disconnected))
        {
          // After the answer, only the caller connection is closed in this path; the MCU call is
          // not disconnected again.
          firstDisconnectReason = disconnectReason;

          await callConnection!.DisconnectAsync(firstDisconnectReason).ConfigureAwait(false);

          callConnection.NotifyFullyDisconnected();
          SetInactive();
        }
      });
    }

    /// <summary>
    /// The MCU's connected event is acknowledged to the caller connection only once the leg is
    /// Connected; in any other state it is ignored.
    /// </summary>
    private void OnMcuCallConnected(object? sender, EventArgs e)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          callConnection!.CallConnectedAck();
        }
        else
        {
          // Unexpected?
        }
      });
    }

    /// <summary>
    /// Presentation events from the MCU are re-raised on this leg only while Connected; otherwise
    /// they are dropped.
    /// </summary>
    private void OnMcuCallPresentationStart(object? sender, EventArgs e)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          PresentationStart?.Invoke(this, EventArgs.Empty);
        }
        else
        {
          // Unexpected?
        }
      });
    }

    private void OnMcuCallPresentationStop(object? sender, EventArgs e)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          PresentationStop?.Invoke(this, EventArgs.Empty);
        }
        else
        {
          // Unexpected?
        }
      });
    }

    /// <summary>
    /// Roster updates from the MCU are passed on with the same event args, and only while
    /// Connected.
    /// </summary>
    private void OnMcuCallRosterUpdated(object? sender, RosterUpdatedEventArgs e)
    {
      // Called from worker thread
      reactor.Run(() =>
      {
        if (fsm.CurrentStateIs(State.Connected))
        {
          RosterUpdated?.Invoke(this, e);
        }
        else
        {
          // Unexpected?
        }
      });
    }

    /// <summary>
    /// Removes every handler added in the constructor. It is called from the reject path, the local
    /// disconnect path and the MCU disconnect path, so it can run more than once per leg.
    /// </summary>
    private void UnsubscribeFromMcuCallEvents()
    {
      // Unsubscribe from the call sink
      mcuCall.Connected -= OnMcuCallConnected;
      mcuCall.Disconnected -= OnMcuCallDisconnected;
      mcuCall.PresentationStart -= OnMcuCallPresentationStart;
      mcuCall.PresentationStop -= OnMcuCallPresentationStop;
      mcuCall.RosterUpdated -= OnMcuCallRosterUpdated;
    }

    /// <summary>
    /// Raised at the end of each teardown path, after the caller connection, where one exists, has
    /// been reported fully disconnected.
    /// </summary>
    private void SetInactive()
    {
      Inactive?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Fields

    private readonly IMcuCall mcuCall;
    private readonly MediaData remoteMedia;
    private readonly IOfferAnswerFactory offerAnswerFactory;
    private readonly IMiniReactor reactor;

    /// <summary>
    /// Starts in WaitingForAnswer; every read and transition of the state happens inside reactor
    /// callbacks.
    /// </summary>
    private readonly SimpleFsm<State> fsm = new SimpleFsm<State>(State.WaitingForAnswer);
    /// <summary>
    /// Null until CallAnswered takes its normal path. Later uses apply the null-forgiving operator
    /// and rely on the state checks to ensure it was set.
    /// </summary>
    private ICallerLegCallConnection<DisconnectInfo> callConnection;

    private MediaAnswer? mediaAnswer;
    private MediaData? localMedia;
    private IRtpMediaEndpoint? rtpMediaEndpoint;

    /// <summary>
    /// These hold updates while waiting for the media endpoint: the queue keeps every roster update
    /// in order, while each flag keeps only its latest value. Null means nothing is pending.
    /// </summary>
    private readonly Queue<RosterUpdate> pendingRosterUpdates = new Queue<RosterUpdate>();
    private bool? pendingRecordingStatus;
    private bool? pendingLobbyStatus;
    private bool? pendingTranscriptionStatus;

    /// <summary>
    /// Reason from whichever disconnect first moved the leg out of a live state; it is reused to
    /// close the caller connection.
    /// </summary>
    private DisconnectReason<DisconnectInfo>? firstDisconnectReason;

    #endregion
  }
}
