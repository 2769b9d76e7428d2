/*
 * Forwards initialise, shutdown and media-configuration calls to the media library's static
 * MediaPlatform, exposing them through the ISkypeBotMediaPlatform instance interface that this
 * library's MediaPlatform takes in its constructor.
 */
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Quabelix.TeamsSDK.Media
{
    public class SkypeBotMediaPlatform : ISkypeBotMediaPlatform
    {
        public JObject CreateMediaConfiguration(
            IAudioSocket audioSocket,
            IList<IVideoSocket> videoSockets,
            IVideoSocket vbssSocket,
            IDataSocket dataSocket)
        {
            // Fully qualified because this library defines its own MediaPlatform class.
            return Microsoft.Skype.Bots.Media.MediaPlatform.CreateMediaConfiguration(
                audioSocket,
                videoSockets,
                vbssSocket,
                dataSocket);
        }

        public void Initialize(MediaPlatformSettings mediaPlatformSettings)
        {
            Microsoft.Skype.Bots.Media.MediaPlatform.Initialize(mediaPlatformSettings);
        }

        public void Shutdown()
        {
            Microsoft.Skype.Bots.Media.MediaPlatform.Shutdown();
        }
    }
}
