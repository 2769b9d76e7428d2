/*
 * Sends the call events (start, heartbeat, stop) to Azure Event Hubs. With an empty connection
 * string it sends nothing: events are off.
 */
using System;
using System.Threading.Tasks;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using Quabelix.AppServices;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.Events
{
    public class EventsManagerService : IService, IEventsManager
    {
        private readonly EventsFactoryConfig config;
        private readonly EventsFactory eventsFactory;
        /// <summary>
        /// The producer stays null until InitAsync finds a connection string, and it stays null
        /// when events are off. SendAsync checks it on every call.
        /// </summary>
        private EventHubProducerClient producer;

        public EventsManagerService(EventsFactoryConfig config, EventsFactory eventsFactory, ILogger logger)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.eventsFactory = eventsFactory ?? throw new ArgumentNullException(nameof(eventsFactory));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string ServiceName => "Events Manager";

        private ILogger Logger { get; }

        /// <summary>
        /// InitAsync must run before any send. Events sent earlier, or after an empty connection
        /// string, are dropped without logging.
        /// </summary>
        public Task InitAsync()
        {
            // The SecureString is turned into a plain string because the EventHubProducerClient
            // constructor takes the connection string as text.
            var connectionString = SecureStringUtil.DangerousSecureStringToString(config.AzureEventHubConnectionString);
            if (string.IsNullOrEmpty(connectionString))
            {
                Logger.Info("No Azure Event Hub connection string: call events are off");
                return Task.CompletedTask;
            }

            producer = new EventHubProducerClient(connectionString);
            return Task.CompletedTask;
        }

        /// <summary>
        /// There is nothing to start, because the producer is created in InitAsync.
        /// </summary>
        public Task StartAsync() => Task.CompletedTask;

        public async Task StopAsync()
        {
            if (producer != null)
            {
                await producer.CloseAsync().ConfigureAwait(false);
            }
        }

        public Task SendStartCallEventAsync(string callId, string sourceAddress, string targetAddress, double startTime)
            => SendAsync(eventsFactory.CreateCallEvent("CallStart", callId, sourceAddress, targetAddress, startTime));

        public Task SendCallHeartBeatEventAsync(string callId, string sourceAddress, string targetAddress, double startTime)
            => SendAsync(eventsFactory.CreateCallEvent("CallHeartBeat", callId, sourceAddress, targetAddress, startTime));

        /// <summary>
        /// With no source address, EventsFactory leaves the address and start-time fields out of
        /// the stop event.
        /// </summary>
        public Task SendStopCallEventAsync(string callId)
            => SendAsync(eventsFactory.CreateCallEvent("CallStop", callId));

        /// <summary>
        /// Each event is sent as a batch of one. An EventHubsException is logged as a warning and
        /// not rethrown, so a failed send does not reach the caller; any other exception
        /// propagates.
        /// </summary>
        private async Task SendAsync(EventData eventData)
        {
            if (producer == null)
            {
                return;
            }

            try
            {
                await producer.SendAsync(new[] { eventData }).ConfigureAwait(false);
            }
            catch (EventHubsException e)
            {
                Logger.Warn(e, "Failed to send a call event");
            }
        }
    }
}
