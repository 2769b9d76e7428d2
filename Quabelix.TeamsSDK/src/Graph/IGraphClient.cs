using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace Quabelix.TeamsSDK.Graph
{
    /// <summary>
    /// Quabelix Graph API client: online meetings by VTC id and the users of a tenant.
    /// </summary>
    public interface IGraphClient
    {
        /// <summary>The meeting whose VTC id is <paramref name="meetingId"/>, or null when none has it.</summary>
        Task<OnlineMeeting?> GetOnlineMeetingAsync(Guid msScenarioId, string? tenantId, string? meetingId, CancellationToken cancellationToken = default);

        Task<(string? id, string? displayName)> GetUserIdByEmailAsync(Guid msScenarioId, string? tenantId, string? email);

        Task<string?> GetEmailByIdAsync(Guid msScenarioId, string? tenantId, string? id);

        /// <summary>The user's photo, or null when the service has none.</summary>
        Task<Stream?> GetAvatarStreamAsync(Guid msScenarioId, string? tenantId, string? id);
    }
}
