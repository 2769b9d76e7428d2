/*
 * Wraps one call's client, which it creates through the factory, and queues every public operation
 * and every client event handler on the reactor with Run or RunAndAwaitAsync. Accept sets the
 * connected flag once. The dying flag is set once by whichever comes first of RejectAsync,
 * DisconnectAsync or the client's Disconnected event, and from then on every operation returns
 * without doing anything. Incoming event batches are parsed in ProcessEvent, where disconnect
 * notices lead back into DisconnectAsync. Ending the call unsubscribes from the client and returns
 * it to the factory, then raises Disconnected (not on reject) and finally Inactive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quabelix.Logging;
using Quabelix.McuApi.Protocol;
using Quabelix.Threading.Tasks;

namespace Quabelix.McuApi
{
    public class McuCall : IInternalMcuCall
    {
        public string CallId { get; }

        private readonly IMiniReactor reactor;
        private readonly IMcuCallClient client;
        /// <summary>
        /// Kept so Shutdown can hand the client back to the factory that created it.
        /// </summary>
        private readonly IMcuCallClientFactory clientFactory;

        private ILogger Logger { get; } = NullLogger.Instance;

        /// <summary>
        /// 0 until the first Accept runs, then 1 for the life of the object; it is an int so
        /// Interlocked.CompareExchange can flip it.
        /// </summary>
        private int connected;
        private bool IsConnected => Volatile.Read(ref connected) != 0;

        /// <summary>
        /// Same 0/1 scheme as connected and never reset, so once any shutdown path wins, all later
        /// work on this call is skipped.
        /// </summary>
        private int dying;
        private bool IsDying => Volatile.Read(ref dying) != 0;

        public McuCall(
            string nodeAddress,
            string callId,
            string conf,
            string token,
            HttpMessageHandler messageHandler,
            IMiniReactor reactor,
            IMcuCallClientFactory clientFactory,
            ILogger logger)
        {
            CallId = callId;
            Logger = logger;

            this.reactor = reactor;
            this.clientFactory = clientFactory;

            client = clientFactory.Create(
                nodeAddress,
                callId,
                conf,
                token,
                messageHandler);

            // The client is subscribed as soon as it exists, so roster updates can be forwarded
            // before Accept; only the dying flag blocks them.
            client.Disconnected += OnClientDisconnected;
            client.RosterUpdated += OnClientRosterUpdated;
        }

        public event EventHandler<EventArgs> Inactive;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<McuCallDisconnectedEventArgs> Disconnected;
        public event EventHandler<RosterUpdatedEventArgs> RosterUpdated;
        public event EventHandler<EventArgs> PresentationStart;
        public event EventHandler<EventArgs> PresentationStop;

        /// <summary>
        /// Raises Connected but does not set the connected flag; only Accept does that, so Ack is
        /// expected to follow Accept.
        /// </summary>
        public void Ack() =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                Logger.Info().Message("Ack, setting tx ready").Add("CallId", CallId).Write();
                Connected?.Invoke(this, EventArgs.Empty);
            });

        /// <summary>
        /// A batch that arrives before Accept is dropped whole, not buffered for later.
        /// </summary>
        public void Events(List<object> events) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                if (!IsConnected)
                {
                    Logger.Info().Message("Dropping events received before call has connected")
                        .Add("CallId", CallId)
                        .Write();
                    return;
                }

                foreach (var @event in events)
                {
                    // Each item must be a JArray; the cast throws for anything else.
                    ProcessEvent((JArray)@event);
                }
            });

        public void Accept(MediaData localMedia) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                // The flag is set before the client is told, so events and sends queued after this
                // work see the call as connected. In release builds the assertion is compiled out
                // and a second Accept still reaches the client.
                if (!TrySetConnected())
                {
                    Debug.Assert(false, "Accept called twice");
                }

                client.Accept(localMedia);
            });

        public void SendRosterUpdate(RosterUpdate rosterUpdate) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendRosterUpdate(rosterUpdate);
            });

        public void SendRecordingStateUpdate(bool isRecorded) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendRecordingStateUpdate(isRecorded);
            });

        public void SendLobbyStateUpdate(bool isInLobby) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendLobbyStateUpdate(isInLobby);
            });

        public void SendTranscriptionStateUpdate(bool isTranscribing) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendTranscriptionStateUpdate(isTranscribing);
            });

        /// <summary>
        /// The returned task ends once the client's reject and Shutdown are done; if another path
        /// already set dying, it ends at once without waiting. Only Inactive is raised, not
        /// Disconnected.
        /// </summary>
        public Task RejectAsync() =>
            reactor.RunAndAwaitAsync(async () =>
            {
                if (!TrySetDying())
                {
                    return;
                }

                Debug.Assert(!IsConnected, "The call was accepted (DisconnectAsync must be used after accepting the call)");
                await client.RejectAsync().ConfigureAwait(false);

                Shutdown();
                Inactive?.Invoke(this, EventArgs.Empty);
            });

        public Task DisconnectAsync(string reason) =>
            reactor.RunAndAwaitAsync(async () =>
            {
                if (!TrySetDying())
                {
                    return;
                }

                Logger.Info().Message("Disconnecting").Add("Reason", reason).Add("CallId", CallId).Write();
                // An accepted call needs the client's DisconnectAsync; a call never accepted goes
                // through RejectAsync, whose assertion expects no token refresh to have started.
                await (IsConnected
                    ? client.DisconnectAsync()
                    : client.RejectAsync()).ConfigureAwait(false);

                // Shutdown waits for the client request to finish, so the client is released only
                // after its last request.
                Shutdown();
                Disconnected?.Invoke(this, new McuCallDisconnectedEventArgs(reason));
                Inactive?.Invoke(this, EventArgs.Empty);
            });

        /// <summary>
        /// Returns true only for the single caller that moves the flag from 0 to 1.
        /// </summary>
        private bool TrySetDying()
        {
            return Interlocked.CompareExchange(ref dying, 1, 0) == 0;
        }

        private bool TrySetConnected()
        {
            return Interlocked.CompareExchange(ref connected, 1, 0) == 0;
        }

        private void OnClientDisconnected(object sender, EventArgs e) =>
            reactor.Run(() =>
            {
                // Logged before the dying check, so notifications that are then ignored still show
                // up.
                Logger.Debug().Message("Client disconnected").Add("CallId", CallId).Write();

                if (!TrySetDying())
                {
                    return;
                }

                Shutdown();
                // The client gives no reason, so the event carries null.
                Disconnected?.Invoke(this, new McuCallDisconnectedEventArgs(null));
                Inactive?.Invoke(this, EventArgs.Empty);
            });

        private void OnClientRosterUpdated(object sender, RosterUpdatedEventArgs e) =>
            reactor.Run(() =>
            {
                if (IsDying)
                {
                    return;
                }

                RosterUpdated?.Invoke(this, e);
            });

        /// <summary>
        /// Items are laid out as [type, index 1 unused here, message]. Any type not in the switch
        /// is ignored.
        /// </summary>
        private void ProcessEvent(JArray eventToProcess)
        {
            var eventType = (string)eventToProcess[0];
            object message = eventToProcess[2];
            Logger.Debug().Message("Event received on call")
                .Add("CallId", CallId)
                .Add("Event", eventType)
                .Add("Message", message)
                .Write();

            switch (eventType)
            {
                case "call_disconnected":
                    var result = ((JObject)message)["call_uuid"].ToString();
                    // Notices for other call ids are ignored.
                    if (result == CallId)
                    {
                        Logger.Error().Message("Received call_disconnected before disconnect initiated")
                            .Add("CallId", CallId).Write();
                        // ProcessEvent is synchronous, so DisconnectAsync's task is handed to
                        // reactor.HandleTaskContinuation, and the event type is passed as the
                        // reason.
                        reactor.HandleTaskContinuation(DisconnectAsync(eventType));
                    }
                    break;
                case "disconnect":
                    reactor.HandleTaskContinuation(DisconnectAsync(eventType));
                    break;
                case "presentation_start":
                    PresentationStart?.Invoke(this, EventArgs.Empty);
                    break;
                case "presentation_stop":
                    PresentationStop?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        /// <summary>
        /// Handlers are removed before the client is released so later client events cannot reach
        /// this call; handler work already queued on the reactor is stopped by the dying flag.
        /// </summary>
        private void Shutdown()
        {
            Logger.Debug().Message("Shutting down").Add("CallId", CallId).Write();
            client.Disconnected -= OnClientDisconnected;
            client.RosterUpdated -= OnClientRosterUpdated;
            clientFactory.Release(client);
        }
    }
}
