// Stand-in for the Graph SDK's service client and the request builders the project calls
// (communications/onlineMeetings with $filter, users/{id}, users/{id}/photo/$value). Each request is
// authenticated by the client's IAuthenticationProvider, sent by its IHttpProvider and read with the
// provider's serializer; an unsuccessful answer becomes a ServiceException carrying its error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IGraphServiceClient
    {
        CloudCommunicationsRequestBuilder Communications { get; }

        GraphServiceUsersCollectionRequestBuilder Users { get; }
    }

    public class GraphServiceClient : IGraphServiceClient
    {
        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider();
        }

        public string BaseUrl { get; }

        public IAuthenticationProvider AuthenticationProvider { get; }

        public IHttpProvider HttpProvider { get; }

        public CloudCommunicationsRequestBuilder Communications => new CloudCommunicationsRequestBuilder(this, BaseUrl + "/communications");

        public GraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(this, BaseUrl + "/users");

        internal async Task<HttpResponseMessage> SendAsync(string url, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
            HttpResponseMessage response = await HttpProvider.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Error error = null;
                try
                {
                    error = JObject.Parse(body ?? "{}")["error"]?.ToObject<Error>();
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }

                throw new ServiceException(error ?? new Error { Code = "generalException", Message = body }, response.StatusCode);
            }

            return response;
        }

        internal async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await SendAsync(url, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            return HttpProvider.Serializer.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }

    public class CloudCommunicationsRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal CloudCommunicationsRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public CloudCommunicationsOnlineMeetingsCollectionRequestBuilder OnlineMeetings =>
            new CloudCommunicationsOnlineMeetingsCollectionRequestBuilder(client, url + "/onlineMeetings");
    }

    public class CloudCommunicationsOnlineMeetingsCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal CloudCommunicationsOnlineMeetingsCollectionRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public CloudCommunicationsOnlineMeetingsCollectionRequest Request() => new CloudCommunicationsOnlineMeetingsCollectionRequest(client, url);
    }

    public class CloudCommunicationsOnlineMeetingsCollectionRequest
    {
        private readonly GraphServiceClient client;
        private readonly string url;
        private string filter;

        internal CloudCommunicationsOnlineMeetingsCollectionRequest(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public CloudCommunicationsOnlineMeetingsCollectionRequest Filter(string value)
        {
            filter = value;
            return this;
        }

        public async Task<CloudCommunicationsOnlineMeetingsCollectionPage> GetAsync(CancellationToken cancellationToken = default)
        {
            string query = filter == null ? string.Empty : "?$filter=" + Uri.EscapeDataString(filter);
            var page = await client.GetAsync<CollectionResponse<OnlineMeeting>>(url + query, cancellationToken).ConfigureAwait(false);
            var result = new CloudCommunicationsOnlineMeetingsCollectionPage();
            result.AddRange(page.Value ?? new List<OnlineMeeting>());
            return result;
        }
    }

    /// <summary>
    /// Holds only the meetings of one answer. Unlike the Graph SDK's collection page, it has no
    /// NextPageRequest, and a next-page link in the answer is never followed, so meetings beyond
    /// the first page cannot be reached.
    /// </summary>
    public class CloudCommunicationsOnlineMeetingsCollectionPage : List<OnlineMeeting>
    {
    }

    internal class CollectionResponse<T>
    {
        public List<T> Value { get; set; }
    }

    public class GraphServiceUsersCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public UserRequestBuilder this[string id] => new UserRequestBuilder(client, url + "/" + Uri.EscapeDataString(id ?? string.Empty));
    }

    public class UserRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal UserRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public ProfilePhotoRequestBuilder Photo => new ProfilePhotoRequestBuilder(client, url + "/photo");

        public UserRequest Request() => new UserRequest(client, url);
    }

    public class UserRequest
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal UserRequest(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public Task<User> GetAsync(CancellationToken cancellationToken = default) => client.GetAsync<User>(url, cancellationToken);
    }

    public class ProfilePhotoRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal ProfilePhotoRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public ProfilePhotoContentRequestBuilder Content => new ProfilePhotoContentRequestBuilder(client, url + "/$value");
    }

    public class ProfilePhotoContentRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal ProfilePhotoContentRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public ProfilePhotoContentRequest Request() => new ProfilePhotoContentRequest(client, url);
    }

    public class ProfilePhotoContentRequest
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal ProfilePhotoContentRequest(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public async Task<Stream> GetAsync(CancellationToken cancellationToken = default, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            HttpResponseMessage response = await client.SendAsync(url, completionOption, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
    }
}
