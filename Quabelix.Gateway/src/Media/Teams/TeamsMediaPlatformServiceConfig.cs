/*
 * Carries the media platform settings to TeamsMediaPlatformService and rejects a null value at
 * construction.
 */
using System;
using Quabelix.TeamsSDK.Media;

namespace Quabelix.Gateway.Media.Teams
{
    public sealed class TeamsMediaPlatformServiceConfig
    {
        public TeamsMediaPlatformServiceConfig(MediaPlatformConfig mediaPlatformConfig)
        {
            MediaPlatformConfig = mediaPlatformConfig ?? throw new ArgumentNullException(nameof(mediaPlatformConfig));
        }

        public MediaPlatformConfig MediaPlatformConfig { get; }
    }
}
