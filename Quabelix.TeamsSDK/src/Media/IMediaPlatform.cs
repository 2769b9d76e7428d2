using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// The bot media platform: media sessions and their media configuration.
    /// </summary>
    public interface IMediaPlatform
    {
        /// <summary>
        /// The JSON that tells the calling platform which media the given sockets carry.
        /// </summary>
        JObject CreateMediaConfiguration(
            IAudioSocket audioSocket,
            IList<IVideoSocket> videoSockets,
            IVideoSocket vbssSocket,
            IDataSocket dataSocket);

        /// <summary>
        /// A media session with a socket for each given settings object.
        /// </summary>
        ILocalMediaSession CreateMediaSession(
            Guid mediaSessionId,
            AudioSocketSettings audioSocketSettings,
            [CanBeNull] IEnumerable<VideoSocketSettings> videoSocketSettings = null,
            [CanBeNull] VideoSocketSettings vbssSocketSettings = null,
            [CanBeNull] DataSocketSettings dataSocketSettings = null);
    }
}
