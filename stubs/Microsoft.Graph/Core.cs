// Stand-in for the Graph SDK's core (the generation before 4.x): request authentication, the HTTP
// provider, the JSON serializer and the service error. The HTTP provider hands each request to the
// in-process Teams stand-in (TeamsStandIn.Teams) instead of the network.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly AuthenticateRequestAsyncDelegate authenticateRequestAsync;

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsync) =>
            this.authenticateRequestAsync = authenticateRequestAsync;

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => authenticateRequestAsync(request);
    }

    public interface ISerializer
    {
        string SerializeObject(object value);

        T DeserializeObject<T>(string json);
    }

    public class Serializer : ISerializer
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
        };

        public string SerializeObject(object value) => JsonConvert.SerializeObject(value, Settings);

        public T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }

    public interface IHttpProvider : IDisposable
    {
        ISerializer Serializer { get; }

        TimeSpan OverallTimeout { get; set; }

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }

    public class HttpProvider : IHttpProvider
    {
        public HttpProvider(ISerializer serializer = null) => Serializer = serializer ?? new Serializer();

        public ISerializer Serializer { get; }

        public TimeSpan OverallTimeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>
        /// Does nothing in this stub, while the SDK's provider disposes the HttpClient it sends
        /// through.
        /// </summary>
        public void Dispose()
        {
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) =>
            SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        /// <summary>
        /// Ignores completionOption, cancellationToken and OverallTimeout, so neither a cancelled
        /// token nor a slow reply ends the request. The SDK's provider hands all of these to its
        /// HttpClient.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken) =>
            TeamsStandIn.Teams.Instance.SendAsync(request);
    }

    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpStatusCode statusCode)
            : base(error?.Code + ": " + error?.Message)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }

        public HttpStatusCode StatusCode { get; }
    }
}
