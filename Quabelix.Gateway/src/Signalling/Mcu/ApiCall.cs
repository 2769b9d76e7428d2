using Newtonsoft.Json.Linq;
using Quabelix.Gateway.Signalling.Mcu.Protocol;
using Quabelix.Logging;
using Quabelix.Util;
using Quabelix.Util.WebApi.Authentication;
using Quabelix.Util.WebApi.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.Mcu
{
    /// <summary>
    /// Every public operation is queued on the reactor, so state changes and events run one at a
    /// time in submission order. connected and dying only ever go from 0 to 1, set through
    /// compare-exchange.
    /// </summary>
    public class ApiCall : IInternalApiCall
    {
        private readonly IMiniReactor reactor;
        private readonly IApiCallClient client;
        private readonly IApiCallClientFactory clientFactory;

        private int connected;
        private int dying;

        private ILogger Logger { get; } = NullLogger.Instance;

        public ApiCall(
            string nodeAddress,
            string callId,
            string conf,
            string token,
            ICertificateValidator validator,
            IMiniReactor reactor,
            IApiCallClientFactory clientFactory,
            ILogger logger,
            ILoggerFactory loggerFactory)
        {
            CallId = callId;
            Logger = logger;

            this.reactor = reactor;
            this.clientFactory = clientFactory;

            var apiCallLogger = loggerFactory.Create($"{GetType().FullName}.{nameof(LoggingMessageHandler)}");

            var messageHandler = new LoggingMessageHandler(
                apiCallLogger,
                new LoggingRedactor(LoggingRedactor.FindToken, LoggingRedactor.FindTokenHeader, LoggingRedactor.FindCryptoKeys))
            {
                InnerHandler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                    {
                        return validator.Validate(cert, certChain, policyErrors);
                    }
                }
            };

            client = clientFactory.Create(nodeAddress, callId, conf, token, messageHandler);
            client.Disconnected += OnClientDisconnected;
            client.RosterUpdated += OnClientRosterUpdated;
        }

        public event EventHandler<EventArgs> Inactive;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<RosterUpdatedEventArgs> RosterUpdated;
        public event EventHandler<EventArgs> PresentationStart;
        public event EventHandler<EventArgs> PresentationStop;

        public string CallId { get; }

        private bool IsConnected => Volatile.Read(ref connected) != 0;

        private bool IsDying => Volatile.Read(ref dying) != 0;

        public void Ack() => reactor.SerializeAction(() =>
        {
            // Once dying is set, queued actions do nothing, so no event or client call follows a
            // reject or disconnect.
            if (IsDying)
            {
                return;
            }

            Debug.Assert(IsConnected, "The call was not accepted");

            Logger.Info().Message("Ack, setting tx ready").Add("CallId", CallId).Write();

            Connected?.Invoke(this, EventArgs.Empty);
        });

        public void Events(List<object> events) => reactor.SerializeAction(() =>
        {
            if (IsDying)
            {
                return;
            }

            Debug.Assert(IsConnected, "The call was not accepted");

            foreach (var @event in events)
            {
                ProcessEvent((JArray)@event);
            }
        });

        public void Accept(MediaData localMedia) => reactor.SerializeAction(() =>
        {
            if (IsDying)
            {
                return;
            }

            // A second Accept only trips the debug assertion; in release builds it still calls
            // client.Accept again.
            if (!TrySetConnected())
            {
                Debug.Assert(false, "Accept called twice");
            }

            client.Accept(localMedia);
        });

        public void SendRosterUpdate(RosterUpdate rosterUpdate) => reactor.SerializeAction(() =>
        {
            if (IsDying)
            {
                return;
            }

            Debug.Assert(IsConnected, "The call was not accepted");

            client.SendRosterUpdate(rosterUpdate);
        });

        public void SendRecordingStateUpdate(bool isRecorded) => reactor.SerializeAction(() =>
        {
            if (IsDying)
            {
                return;
            }

            Debug.Assert(IsConnected, "The call was not accepted");

            client.SendRecordingStateUpdate(isRecorded);
        });

        public Task RejectAsync() => reactor.SerializeActionAsync(async () =>
        {
            // Only the first of RejectAsync, DisconnectAsync and a client disconnect wins; the
            // others return without touching the client or raising events.
            if (!TrySetDying())
            {
                return;
            }

            Debug.Assert(!IsConnected, "The call was accepted (DisconnectAsync must be used after accepting the call)");

            await client.RejectAsync().ConfigureAwait(false);
            Shutdown();

            Inactive?.Invoke(this, EventArgs.Empty);
        });

        public Task DisconnectAsync() => reactor.SerializeActionAsync(async () =>
        {
            if (!TrySetDying())
            {
                return;
            }

            // A call that was never accepted is rejected instead, so DisconnectAsync is valid in
            // either state.
            await (IsConnected ? client.DisconnectAsync() : client.RejectAsync()).ConfigureAwait(false);
            Shutdown();

            // Disconnected is always raised before Inactive; RejectAsync raises only Inactive.
            Disconnected?.Invoke(this, EventArgs.Empty);
            Inactive?.Invoke(this, EventArgs.Empty);
        });

        private bool TrySetDying()
        {
            return Interlocked.CompareExchange(ref dying, 1, 0) == 0;
        }

        private bool TrySetConnected()
        {
            return Interlocked.CompareExchange(ref connected, 1, 0) == 0;
        }

        private void OnClientDisconnected(object sender, EventArgs e) => reactor.SerializeAction(() =>
        {
            // A client disconnect after a local reject or disconnect has already begun raises no
            // second Disconnected or Inactive.
            if (!TrySetDying())
            {
                return;
            }

            Shutdown();

            Disconnected?.Invoke(this, EventArgs.Empty);
            Inactive?.Invoke(this, EventArgs.Empty);
        });

        private void OnClientRosterUpdated(object sender, RosterUpdatedEventArgs e) => reactor.SerializeAction(() =>
        {
            if (IsDying)
            {
                return;
            }

            RosterUpdated?.Invoke(this, e);
        });

        private void ProcessEvent(JArray eventToProcess)
        {
            // Each event is an array of at least three items: the type at index 0 and the payload
            // at index 2; a shorter array or a non-array throws.
            var type = (string)eventToProcess[0];
            var message = eventToProcess[2];

            Logger.Debug().Message("Event received on call")
                .Add("CallId", CallId)
                .Add("Event", type)
                .Add("Message", message)
                .Write();

            if (type == "call_disconnected")
            {
                var uuid = ((JObject)message)["call_uuid"].ToString();
                // Only a call_disconnected for this call's own ID starts a disconnect; one for
                // another call is logged and ignored.
                if (uuid == CallId)
                {
                    Logger.Error().Message("Received call_disconnected before disconnect initiated").Add("CallId", CallId).Write();
                    // DisconnectAsync queues onto the same reactor that is running this event, so
                    // it runs after the current action instead of awaiting inline.
                    reactor.HandleTaskContinuation(DisconnectAsync());
                }
            }
            else if (type == "disconnect")
            {
                reactor.HandleTaskContinuation(DisconnectAsync());
            }
            else if (type == "presentation_start")
            {
                PresentationStart?.Invoke(this, EventArgs.Empty);
            }
            else if (type == "presentation_stop")
            {
                PresentationStop?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Shutdown()
        {
            Logger.Debug("Shutting down");
            // The reactor is stopped with blocking set, so this waits for the reactor's shutdown
            // before the handlers are removed.
            reactor.Shutdown(blocking: true);

            client.Disconnected -= OnClientDisconnected;
            client.RosterUpdated -= OnClientRosterUpdated;
            // Handlers are removed before the client goes back to the factory so late client
            // events cannot reach this call.
            clientFactory.Release(client);
        }
    }
}
