/*
 * Holds the call-event settings, fixed at construction: the Event Hubs connection string as a
 * SecureString, which must not be null, plus the instance id, service FQDN, call capacity and
 * public address. These last four are not checked, and EventsFactory writes a null public address
 * as JSON null.
 */
using System;
using System.Net;
using System.Security;

namespace Quabelix.Events
{
    public class EventsFactoryConfig
    {
        public EventsFactoryConfig(SecureString azureEventHubConnectionString, string instanceId, string serviceFqdn, int maximumNumberOfCalls, IPAddress publicIpAddress)
        {
            AzureEventHubConnectionString = azureEventHubConnectionString ?? throw new ArgumentNullException(nameof(azureEventHubConnectionString));
            InstanceId = instanceId;
            ServiceFqdn = serviceFqdn;
            MaximumNumberOfCalls = maximumNumberOfCalls;
            PublicIpAddress = publicIpAddress;
        }

        public SecureString AzureEventHubConnectionString { get; }

        public string InstanceId { get; }

        public string ServiceFqdn { get; }

        public int MaximumNumberOfCalls { get; }

        public IPAddress PublicIpAddress { get; }
    }
}
