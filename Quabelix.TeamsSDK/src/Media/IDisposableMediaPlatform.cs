using System;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// A media platform that shuts the media engine down when disposed.
    /// </summary>
    public interface IDisposableMediaPlatform : IMediaPlatform, IDisposable
    {
    }
}
