using Quabelix.TeamsSDK.Media;

namespace Quabelix.Gateway.Media.Teams
{
    /// <summary>
    /// Exposes the media platform to consumers without giving them ownership of its lifetime.
    /// </summary>
    public interface IBotMediaPlatformService
    {
        IMediaPlatform MediaPlatform { get; }
    }
}
