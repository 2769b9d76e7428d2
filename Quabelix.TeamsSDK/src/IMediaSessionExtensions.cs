using Microsoft.Graph;
using Microsoft.Graph.Calls;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Extensions for the media session supplied when a call is placed.
	/// </summary>
	public static class IMediaSessionExtensions
	{
		/// <summary>
		/// Returns a new descriptor on every call.
		/// </summary>
		public static MediaSessionDescriptor GetMediaSessionDescriptor(this IMediaSession mediaSession)
		{
			return new MediaSessionDescriptor(mediaSession);
		}
	}
}
