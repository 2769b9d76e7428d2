/*
 * Looks up Teams online meetings, users' ids, display names and mail addresses, and profile photo
 * streams through Microsoft Graph. Each public method first asks the private helper for a new
 * Graph service client. The helper builds it from the base URL and authentication provider stored
 * at construction, plus the tenant and scenario id of that call. The method then sends one request
 * and maps the response to a nullable result. Apart from the three constructor fields, nothing is
 * kept between calls.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Client.Authentication;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.TeamsSDK.Graph
{
    /// <summary>
    /// Quabelix Graph API client implementation.
    /// </summary>
    public class GraphClient : IGraphClient
    {
        /// <summary>
        /// Base URL, authentication provider and client factory are fixed at construction and
        /// reused for every service client this instance creates.
        /// </summary>
        private readonly Uri baseUrl;
        private readonly IRequestAuthenticationProvider authenticationProvider;
        private readonly IGraphServiceClientFactory graphServiceClientFactory;

        public GraphClient(Uri baseUrl, IRequestAuthenticationProvider authenticationProvider, IGraphServiceClientFactory graphServiceClientFactory)
        {
            this.baseUrl = baseUrl;
            this.authenticationProvider = authenticationProvider;
            this.graphServiceClientFactory = graphServiceClientFactory;
        }

        /// <inheritdoc/>
        public async Task<OnlineMeeting?> GetOnlineMeetingAsync(Guid msScenarioId, string? tenantId, string? meetingId, CancellationToken cancellationToken = default)
        {
            // An empty scenario id is rejected before any service client is created or any request
            // is sent.
            if (msScenarioId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(msScenarioId));
            }

            IGraphServiceClient serviceClient = CreateGraphServiceClient(tenantId, msScenarioId);

            // Single quotes are doubled so the id can sit inside the quoted OData string literal
            // of the filter; for example ab'c becomes ab''c.
            var escapedMeetingId = meetingId?.Replace("'", "''");

            var meetingsCollectionResponse = await serviceClient.Communications.OnlineMeetings
                .Request()
                .Filter($"VideoTeleconferenceId eq '{escapedMeetingId}'")
                .GetAsync(cancellationToken)
                .ConfigureAwait(false);

            // The filter can match several meetings; only the first is returned, or null when the
            // collection is empty.
            return meetingsCollectionResponse.FirstOrDefault();
        }

        /// <inheritdoc />
        public async Task<(string? id, string? displayName)> GetUserIdByEmailAsync(Guid msScenarioId, string? tenantId, string? email)
        {
            IGraphServiceClient serviceClient = CreateGraphServiceClient(tenantId, msScenarioId);
            // When the request yields no user, both tuple fields come back null instead of
            // throwing here.
            User? user = await serviceClient.Users[email].Request().GetAsync().ConfigureAwait(false);
            return (user?.Id, user?.DisplayName);
        }

        /// <inheritdoc />
        public async Task<string?> GetEmailByIdAsync(Guid msScenarioId, string? tenantId, string? id)
        {
            IGraphServiceClient serviceClient = CreateGraphServiceClient(tenantId, msScenarioId);
            User user = await serviceClient.Users[id].Request().GetAsync().ConfigureAwait(false);
            return user.Mail;
        }

        /// <inheritdoc />
        public async Task<Stream?> GetAvatarStreamAsync(Guid msScenarioId, string? tenantId, string? id)
        {
            IGraphServiceClient serviceClient = CreateGraphServiceClient(tenantId, msScenarioId);
            // Only the photo request is inside the try; a failure while creating the service
            // client still propagates.
            try
            {
                var stream = await serviceClient.Users[id].Photo.Content.Request().GetAsync().ConfigureAwait(false);
                return stream;
            }
            catch (ServiceException)
            {
                // A ServiceException from the photo request is reported as null, so callers cannot
                // tell it apart from having no stream; any other exception type propagates.
                return null;
            }
        }

        private IGraphServiceClient CreateGraphServiceClient(string? tenantId, Guid msScenarioId)
        {
            return graphServiceClientFactory.CreateGraphServiceClient(baseUrl, tenantId, msScenarioId, authenticationProvider, null);
        }
    }
}
