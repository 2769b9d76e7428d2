/*
 * Makes the call events this instance sends: each one names the event, the call and this instance
 * (its id, FQDN, public address and call capacity), with the time it was made, as JSON.
 */
using System;
using System.Text;
using Azure.Messaging.EventHubs;
using Newtonsoft.Json.Linq;

namespace Quabelix.Events
{
    public class EventsFactory
    {
        private readonly EventsFactoryConfig config;

        public EventsFactory(EventsFactoryConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public EventData CreateCallEvent(string eventType, string callId, string sourceAddress = null, string targetAddress = null, double? startTime = null)
        {
            var body = new JObject
            {
                ["eventType"] = eventType,
                ["callId"] = callId,
                ["instanceId"] = config.InstanceId,
                ["serviceFqdn"] = config.ServiceFqdn,
                ["publicIpAddress"] = config.PublicIpAddress?.ToString(),
                ["maximumNumberOfCalls"] = config.MaximumNumberOfCalls,
                ["timestamp"] = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds,
            };
            if (sourceAddress != null)
            {
                body["sourceAddress"] = sourceAddress;
                body["targetAddress"] = targetAddress;
                body["startTime"] = startTime;
            }

            return new EventData(Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));
        }
    }
}
