// Stand-in for the communications SDK's request authentication contract: the application signs its
// outbound requests and checks inbound ones (notifications) through it.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph.Communications.Client.Authentication
{
    public interface IRequestAuthenticationProvider
    {
        Task AuthenticateOutboundRequestAsync(HttpRequestMessage request, string tenant);

        Task<RequestValidationResult> ValidateInboundRequestAsync(HttpRequestMessage request);
    }

    public struct RequestValidationResult
    {
        public bool IsValid;

        public string TenantId;
    }
}
