using System.Collections.Generic;
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// The media library's process-wide media platform, as an instance.
    /// </summary>
    public interface ISkypeBotMediaPlatform
    {
        JObject CreateMediaConfiguration(
            IAudioSocket audioSocket,
            IList<IVideoSocket> videoSockets,
            IVideoSocket vbssSocket,
            IDataSocket dataSocket);

        void Initialize(MediaPlatformSettings mediaPlatformSettings);

        void Shutdown();
    }
}
