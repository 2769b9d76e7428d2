/*
 * Creates a bot's media sockets for one session through a socket factory, records which modalities
 * ended up with a socket, and gets the media configuration for that socket set. Construction
 * throws unless at least one socket results. The session owns every socket it creates and disposes
 * them together. GetMediaConfiguration hands out clones, so the stored configuration stays
 * unchanged.
 */
using System;
using Microsoft.Graph;
using System.Collections.Generic;
using Microsoft.Graph.Communications.Calls;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Skype.Bots.Media;
using Quabelix.TeamsSDK.Media.Internal;
using Newtonsoft.Json.Linq;

namespace Quabelix.TeamsSDK.Media.Session
{
    internal class LocalMediaSession : ILocalMediaSession
    {
        private readonly IMediaSocketFactory socketFactory;
        private readonly IReadOnlyList<Modality> modalities;
        private readonly JObject mediaConfiguration;

        private bool disposed;

        public LocalMediaSession(
            Guid mediaSessionId,
            [NotNull] IMediaSocketFactory socketFactory,
            AudioSocketSettings audioSocketSettings,
            [CanBeNull] IEnumerable<VideoSocketSettings> videoSocketSettings,
            VideoSocketSettings vbssSocketSettings,
            DataSocketSettings dataSocketSettings)
        {
            if (mediaSessionId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(mediaSessionId));
            }

            this.MediaSessionId = mediaSessionId;

            this.socketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));

            // Each Create helper writes this session's ID into the given settings' CallId before
            // calling the factory, so the caller's settings objects are modified; a null settings
            // object yields no socket.
            this.AudioSocket = this.CreateAudioSocket(audioSocketSettings);
            this.VideoSockets = this.CreateVideoSockets(videoSocketSettings);
            this.VbssSocket = this.CreateVideoSocket(vbssSocketSettings);
            this.DataSocket = this.CreateDataSocket(dataSocketSettings);

            // Modalities are listed in the fixed order Audio, Video, VideoBasedScreenSharing,
            // Data, one entry per kind that has a socket; for example, audio plus VBSS settings
            // alone give [Audio, VideoBasedScreenSharing].
            var modalityList = new List<Modality>();

            if (this.AudioSocket != null)
            {
                modalityList.Add(Modality.Audio);
            }

            if (this.VideoSockets?.Any() == true)
            {
                modalityList.Add(Modality.Video);
            }

            if (this.VbssSocket != null)
            {
                modalityList.Add(Modality.VideoBasedScreenSharing);
            }

            if (this.DataSocket != null)
            {
                modalityList.Add(Modality.Data);
            }

            // When every settings argument is null, or the video list is empty, no socket exists
            // and the session is refused.
            if (modalityList.Count == 0)
            {
                throw new ArgumentException("No sockets were created!");
            }

            this.modalities = modalityList;

            // Runs last so the configuration describes exactly the sockets created above; a
            // missing socket is passed as null.
            this.mediaConfiguration = socketFactory.CreateMediaConfiguration(
                this.AudioSocket,
                this.VideoSockets,
                this.VbssSocket,
                this.DataSocket);
        }

        ~LocalMediaSession() => this.Dispose(false);

        public Guid MediaSessionId { get; }

        Modality[] IMediaSession.Modalities => this.modalities.ToArray();

        public IAudioSocket AudioSocket { get; }

        public IReadOnlyList<IVideoSocket> VideoSockets { get; }

        public IVideoSocket VbssSocket { get; }

        public IDataSocket DataSocket { get; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public JObject GetMediaConfiguration() => (JObject)this.mediaConfiguration.DeepClone();

        /// <summary>
        /// Disposes the audio socket, each video socket, then VBSS and data in that order. The flag
        /// is set in finally, so a later call returns early even when a socket's Dispose threw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            try
            {
                this.AudioSocket?.Dispose();

                if (this.VideoSockets != null)
                {
                    foreach (var socket in this.VideoSockets)
                    {
                        socket?.Dispose();
                    }
                }

                this.VbssSocket?.Dispose();
                this.DataSocket?.Dispose();
            }
            finally
            {
                this.disposed = true;
            }
        }

        private IAudioSocket CreateAudioSocket([CanBeNull] AudioSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            settings.CallId = this.MediaSessionId.ToString();
            return this.socketFactory.CreateAudioSocket(settings);
        }

        // Used for both VBSS and non-VBSS sockets
        private IVideoSocket CreateVideoSocket([CanBeNull] VideoSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            settings.CallId = this.MediaSessionId.ToString();
            return this.socketFactory.CreateVideoSocket(settings);
        }

        private IReadOnlyList<IVideoSocket> CreateVideoSockets([CanBeNull] IEnumerable<VideoSocketSettings> settings)
        {
            if (settings == null)
            {
                return null;
            }

            // Null entries in the sequence map to null sockets and are dropped; for example, two
            // settings with one null entry give a one-socket list.
            var videoSockets =
                settings
                .Select(this.CreateVideoSocket)
                .Where(videoSocket => videoSocket != null)
                .ToList();

            // An empty result becomes null, so VideoSockets is either null or holds at least one
            // socket, which the Video modality check relies on.
            return videoSockets.Count >= 1 ? videoSockets : null;
        }

        private IDataSocket CreateDataSocket([CanBeNull] DataSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            settings.CallId = this.MediaSessionId.ToString();
            return this.socketFactory.CreateDataSocket(settings);
        }
    }
}
