using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Chooses what a video receive stream receives; false when it cannot subscribe yet.
    /// </summary>
    public interface IVideoReceiveStreamSubscriptionControl
    {
        bool SubscribeToVideoStream(VideoResolution videoResolution, uint msi);

        bool SubscribeToVideoStream(VideoResolution videoResolution);

        void UnsubscribeFromVideoStream();
    }
}
