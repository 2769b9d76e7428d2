/*
 * Default socket factory. It turns each settings object directly into the matching media library
 * socket, and it builds the media configuration JSON by passing the finished sockets to the
 * injected media platform. The only state it holds is that platform; it keeps nothing per call.
 */
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.TeamsSDK.Media
{
    internal class MediaSocketFactory : IMediaSocketFactory
    {
        private readonly IMediaPlatform mediaPlatform;

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaSocketFactory"/> class.
        /// </summary>
        /// <param name="mediaPlatform">The media platform.</param>
        public MediaSocketFactory(IMediaPlatform mediaPlatform)
        {
            // The platform is not null-checked here. A null platform fails only when
            // CreateMediaConfiguration is called.
            this.mediaPlatform = mediaPlatform;
        }

        /// <inheritdoc />
        public IAudioSocket CreateAudioSocket(AudioSocketSettings settings)
        {
            // Null settings give a null socket. LocalMediaSession reads that as "this modality is
            // absent".
            if (settings == null)
                return null;

            return new Microsoft.Skype.Bots.Media.AudioSocket(settings);
        }

        /// <inheritdoc />
        public IVideoSocket CreateVideoSocket(VideoSocketSettings settings)
        {
            if (settings == null)
                return null;

            return new Microsoft.Skype.Bots.Media.VideoSocket(settings);
        }

        /// <inheritdoc />
        public IDataSocket CreateDataSocket(DataSocketSettings settings)
        {
            if (settings == null)
                return null;

            return new Microsoft.Skype.Bots.Media.DataSocket(settings);
        }

        /// <inheritdoc />
        public JObject CreateMediaConfiguration(IAudioSocket audioSocket, IEnumerable<IVideoSocket> videoSockets, IVideoSocket vbssSocket, IDataSocket dataSocket)
        {
            // The video sockets are turned into a List before being passed on, and a null sequence
            // stays null through the null-conditional.
            return this.mediaPlatform.CreateMediaConfiguration(audioSocket, videoSockets?.ToList(), vbssSocket, dataSocket);
        }
    }
}
