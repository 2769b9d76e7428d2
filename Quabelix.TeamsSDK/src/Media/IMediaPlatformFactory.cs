namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// Creates and releases media platforms (a Windsor typed factory).
    /// </summary>
    public interface IMediaPlatformFactory
    {
        IDisposableMediaPlatform Create(MediaPlatformConfig config);

        void Release(IDisposableMediaPlatform mediaPlatform);
    }
}
