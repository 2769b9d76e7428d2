using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// Chooses what each of several video receive streams receives; false when it cannot
    /// subscribe yet.
    /// </summary>
    public interface IMulticastVideoReceiveStreamsSubscriptionControl
    {
        bool SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution, uint msi);

        bool SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution);

        void UnsubscribeFromVideoStream(int recvStreamIdx);
    }
}
