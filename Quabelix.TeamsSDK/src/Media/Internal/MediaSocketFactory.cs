/*
 * Builds media platform sockets from optional settings and assembles the media configuration JSON.
 * Each socket factory method returns null when its settings are null and otherwise creates a new
 * socket. The configuration call hands all sockets to the media platform given at construction.
 */
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.TeamsSDK.Media.Internal
{
    internal class MediaSocketFactory : IMediaSocketFactory
    {
        private readonly IMediaPlatform mediaPlatform;

        public MediaSocketFactory(IMediaPlatform mediaPlatform)
        {
            this.mediaPlatform = mediaPlatform;
        }

        public IAudioSocket? CreateAudioSocket(AudioSocketSettings? settings)
        {
            if (settings == null)
            {
                return null;
            }

            // Each call creates a new socket; nothing is cached, so calling twice with the same
            // settings gives two sockets.
            return new AudioSocket(settings);
        }

        public IVideoSocket? CreateVideoSocket(VideoSocketSettings? settings)
        {
            if (settings == null)
            {
                return null;
            }

            return new VideoSocket(settings);
        }

        public IDataSocket? CreateDataSocket(DataSocketSettings? settings)
        {
            if (settings == null)
            {
                return null;
            }

            return new DataSocket(settings);
        }

        public JObject CreateMediaConfiguration(
            IAudioSocket? audioSocket, 
            IEnumerable<IVideoSocket?>? videoSockets, 
            IVideoSocket? vbssSocket, 
            IDataSocket? dataSocket)
        {
            // The video socket sequence is turned into a list before it is passed on; a null
            // sequence stays null.
            return mediaPlatform
                .CreateMediaConfiguration(
                    audioSocket, 
                    videoSockets?.ToList(), 
                    vbssSocket, 
                    dataSocket);
        }
    }
}
