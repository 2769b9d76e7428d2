// Stand-in for the media SDK's process-wide media platform: started once with its settings, it
// joins the sockets named in a media configuration into one call (whose media then connects, see
// MediaSocket) and describes them in the configuration it returns.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.Bots.Media
{
    public static class MediaPlatform
    {
        private static readonly object Sync = new object();
        private static MediaPlatformSettings settings;

        public static void Initialize(MediaPlatformSettings mediaPlatformSettings)
        {
            lock (Sync)
            {
                if (settings != null)
                    throw new InvalidOperationException("The media platform is already initialized");
                settings = mediaPlatformSettings ?? throw new ArgumentNullException(nameof(mediaPlatformSettings));
            }
        }

        public static void Shutdown()
        {
            lock (Sync)
            {
                settings = null;
            }
        }

        /// <summary>
        /// Now, in 100 ns units.
        /// </summary>
        public static long GetCurrentTimestamp() => DateTime.UtcNow.Ticks;

        public static JObject CreateMediaConfiguration(IAudioSocket audioSocket, IList<IVideoSocket> videoSockets, IVideoSocket vbssSocket, IDataSocket dataSocket)
        {
            MediaPlatformSettings current;
            lock (Sync)
            {
                current = settings ?? throw new InvalidOperationException("The media platform is not initialized");
            }

            var videos = (videoSockets ?? new IVideoSocket[0]).Select(OwnSocket).Cast<VideoSocket>().ToList();
            foreach (var video in videos)
                video.Peers = videos;
            var vbss = (VideoSocket)OwnSocket(vbssSocket);
            if (vbss != null)
                vbss.Peers = new[] { vbss };

            var sockets = new[] { OwnSocket(audioSocket), vbss, OwnSocket(dataSocket) }.Concat(videos).Where(socket => socket != null).ToList();
            if (sockets.Count == 0)
                throw new SkypeMediaException("A media configuration needs at least one socket");
            // Each socket goes Active on a fixed one-second timer started here, whatever the call
            // does, whereas in the real SDK a socket's media connects only when the call using
            // this configuration is joined.
            foreach (var socket in sockets)
                socket.Connect();

            var instance = current.MediaPlatformInstanceSettings;
            return new JObject
            {
                ["applicationId"] = current.ApplicationId,
                ["mediaProcessor"] = $"{instance?.ServiceFqdn}:{instance?.InstancePublicPort}",
                ["audio"] = OwnSocket(audioSocket)?.Describe(),
                ["video"] = new JArray(videos.Select(video => video.Describe())),
                ["vbss"] = vbss?.Describe(),
                ["data"] = OwnSocket(dataSocket)?.Describe(),
            };
        }

        private static MediaSocket OwnSocket(object socket) =>
            socket == null ? null : socket as MediaSocket ?? throw new SkypeMediaException($"Not a socket of this platform: {socket.GetType()}");
    }
}
