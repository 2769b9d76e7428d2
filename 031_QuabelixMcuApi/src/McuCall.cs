using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quabelix.Logging;
using Quabelix.McuApi.Protocol;
using Quabelix.Util;
using Quabelix.Util.WebApi.Authentication;
using Quabelix.Util.WebApi.Logging;

namespace Quabelix.McuApi
{
    public class McuCall : IInternalMcuCall
    {
        public string CallId { get; }

        private readonly IMiniReactor reactor;
        private readonly IMcuCallClient client;
        private readonly IMcuCallClientFactory clientFactory;

        private ILogger Logger { get; } = NullLogger.Instance;

        private int connected;
        private bool IsConnected => Volatile.Read(ref connected) != 0;

        private int dying;
        private bool IsDying => Volatile.Read(ref dying) != 0;

        public McuCall(
            string nodeAddress,
            string callId,
            string conf,
            string token,
            ICertificateValidator validator,
            IMiniReactor reactor,
            IMcuCallClientFactory clientFactory,
            ILogger logger,
            ILoggerFactory loggerFactory)
        {
            CallId = callId;
            Logger = logger;

            this.reactor = reactor;
            this.clientFactory = clientFactory;

            var httpMessageHandlerLogger =
                loggerFactory.Create(string.Join(".", GetType().FullName, nameof(LoggingMessageHandler)));
            var loggingHandler = new LoggingMessageHandler(
                httpMessageHandlerLogger,
                new LoggingRedactor(
                    LoggingRedactor.FindToken,
                    LoggingRedactor.FindTokenHeader,
                    LoggingRedactor.FindCryptoKeys))
            {
                InnerHandler = new HttpClientHandler
                {
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                        validator.Validate(cert, certChain, policyErrors),
                },
            };

            client = clientFactory.Create(
                nodeAddress,
                callId,
                conf,
                token,
                loggingHandler);

            client.Disconnected += OnClientDisconnected;
            client.RosterUpdated += OnClientRosterUpdated;
        }

        public event EventHandler<EventArgs> Inactive;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Disconnected;
        public event EventHandler<RosterUpdatedEventArgs> RosterUpdated;
        public event EventHandler<EventArgs> PresentationStart;
        public event EventHandler<EventArgs> PresentationStop;

        public void Ack() =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                Logger.Info().Message("Ack, setting tx ready").Add("CallId", CallId).Write();
                Connected?.Invoke(this, EventArgs.Empty);
            });

        public void Events(List<object> events) =>
            reactor.SerializeAction(() =>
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
                    ProcessEvent((JArray)@event);
                }
            });

        public void Accept(MediaData localMedia) =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                if (!TrySetConnected())
                {
                    Debug.Assert(false, "Accept called twice");
                }

                client.Accept(localMedia);
            });

        public void SendRosterUpdate(RosterUpdate rosterUpdate) =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendRosterUpdate(rosterUpdate);
            });

        public void SendRecordingStateUpdate(bool isRecorded) =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendRecordingStateUpdate(isRecorded);
            });

        public void SendLobbyStateUpdate(bool isInLobby) =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                Debug.Assert(IsConnected, "The call was not accepted");
                client.SendLobbyStateUpdate(isInLobby);
            });

        public Task RejectAsync() =>
            reactor.SerializeActionAsync(async () =>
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

        public Task DisconnectAsync() =>
            reactor.SerializeActionAsync(async () =>
            {
                if (!TrySetDying())
                {
                    return;
                }

                await (IsConnected
                    ? client.DisconnectAsync()
                    : client.RejectAsync()).ConfigureAwait(false);

                Shutdown();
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

        private void OnClientDisconnected(object sender, EventArgs e) =>
            reactor.SerializeAction(() =>
            {
                Logger.Debug().Message("Client disconnected").Add("CallId", CallId).Write();

                if (!TrySetDying())
                {
                    return;
                }

                Shutdown();
                Disconnected?.Invoke(this, EventArgs.Empty);
                Inactive?.Invoke(this, EventArgs.Empty);
            });

        private void OnClientRosterUpdated(object sender, RosterUpdatedEventArgs e) =>
            reactor.SerializeAction(() =>
            {
                if (IsDying)
                {
                    return;
                }

                RosterUpdated?.Invoke(this, e);
            });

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
                    if (result == CallId)
                    {
                        Logger.Error().Message("Received call_disconnected before disconnect initiated")
                            .Add("CallId", CallId).Write();
                        reactor.HandleTaskContinuation(DisconnectAsync());
                    }
                    break;
                case "disconnect":
                    reactor.HandleTaskContinuation(DisconnectAsync());
                    break;
                case "presentation_start":
                    PresentationStart?.Invoke(this, EventArgs.Empty);
                    break;
                case "presentation_stop":
                    PresentationStop?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        private void Shutdown()
        {
            Logger.Debug().Message("Shutting down").Add("CallId", CallId).Write();
            client.Disconnected -= OnClientDisconnected;
            client.RosterUpdated -= OnClientRosterUpdated;
            clientFactory.Release(client);
        }
    }
}
