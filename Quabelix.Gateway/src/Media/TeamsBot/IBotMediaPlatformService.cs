using Quabelix.TeamsSDK.Media;

namespace Quabelix.Gateway.Media.TeamsBot
{
	/// <summary>
	/// Exposes the media platform that media sessions are built on.
	/// </summary>
	public interface IBotMediaPlatformService
	{
		IMediaPlatform MediaPlatform { get; }
	}
}
