/*
 * Returns an avatar image stream for a user, identified by alias, display name, tenant and
 * external id, at a given width and height.
 */
using System.IO;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.Mcu.AvatarPolicy
{
    public interface IAvatarPolicyService
    {
        Task<Stream> GetAvatarAsync(string userAlias, string displayName, string tenantId, string externalId, int width, int height);
    }
}
