// Stand-in for the communications SDK's client and its builder. The client signs every outbound
// request with the application's IRequestAuthenticationProvider and hands it to the in-process Teams
// stand-in (TeamsStandIn.Teams) rather than sending it with the HttpClient it was given;
// ProcessNotificationAsync answers 202 for a notification that passes the provider's inbound
// validation and 401 for one that does not.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Graph.Communications.Client.Authentication;

namespace Microsoft.Graph.Communications.Client
{
    public interface ICommunicationsClient : IDisposable
    {
        Guid Id { get; }

        Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage request);
    }

    public interface ICommunicationsClientBuilder
    {
        void SetAuthenticationProvider(IRequestAuthenticationProvider authenticationProvider);

        void SetNotificationUrl(Uri notificationUrl);

        void SetServiceBaseUrl(Uri serviceBaseUrl);

        void SetHttpClient(HttpClient httpClient, IEnumerable<KeyValuePair<string, string>> defaultHeaders = null);

        ICommunicationsClient Build();
    }

    public class CommunicationsClientBuilder : ICommunicationsClientBuilder
    {
        private readonly string appName;
        private readonly string appId;
        private IRequestAuthenticationProvider authenticationProvider;
        private Uri notificationUrl;
        private Uri serviceBaseUrl;

        public CommunicationsClientBuilder(string appName, string appId)
        {
            this.appName = appName;
            this.appId = appId;
        }

        public void SetAuthenticationProvider(IRequestAuthenticationProvider authenticationProvider) => this.authenticationProvider = authenticationProvider;

        public void SetNotificationUrl(Uri notificationUrl) => this.notificationUrl = notificationUrl;

        public void SetServiceBaseUrl(Uri serviceBaseUrl) => this.serviceBaseUrl = serviceBaseUrl;

        public void SetHttpClient(HttpClient httpClient, IEnumerable<KeyValuePair<string, string>> defaultHeaders = null)
        {
            // Requests go to the in-process Teams stand-in, not through this client.
        }

        public ICommunicationsClient Build()
        {
            if (authenticationProvider == null || notificationUrl == null || serviceBaseUrl == null)
            {
                throw new InvalidOperationException("The authentication provider, notification URL and service base URL must be set.");
            }

            return new CommunicationsClient(appName, appId, authenticationProvider, serviceBaseUrl);
        }
    }

    internal sealed class CommunicationsClient : ICommunicationsClient
    {
        private readonly IRequestAuthenticationProvider authenticationProvider;
        private readonly Uri serviceBaseUrl;

        public CommunicationsClient(string appName, string appId, IRequestAuthenticationProvider authenticationProvider, Uri serviceBaseUrl)
        {
            AppName = appName;
            AppId = appId;
            this.authenticationProvider = authenticationProvider;
            this.serviceBaseUrl = serviceBaseUrl;
            Calls = new CallCollection(this);
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string AppName { get; }

        public string AppId { get; }

        public CallCollection Calls { get; }

        public async Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage request)
        {
            RequestValidationResult result = await authenticationProvider.ValidateInboundRequestAsync(request).ConfigureAwait(false);
            return new HttpResponseMessage(result.IsValid ? HttpStatusCode.Accepted : HttpStatusCode.Unauthorized);
        }

        public void Dispose()
        {
        }

        internal async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path, string tenantId, Guid scenarioId)
        {
            var request = new HttpRequestMessage(method, serviceBaseUrl.ToString().TrimEnd('/') + "/" + path);
            request.Headers.Add("Scenario-Id", scenarioId.ToString());
            request.Headers.Add("Client-Request-Id", Guid.NewGuid().ToString());
            await authenticationProvider.AuthenticateOutboundRequestAsync(request, tenantId).ConfigureAwait(false);
            return request;
        }
    }
}
