/*
 * Builds the bot's media session for one call. It creates sockets through the injected factory
 * from optional settings for audio, any number of video streams, screen sharing (vbss) and data.
 * It stamps each settings object with the session id as CallId, records which modalities exist and
 * asks the factory for the media configuration JSON. The constructor works in a fixed order: the
 * id is set first, then the sockets, then the modalities, then the configuration, which is built
 * from those sockets. Callers read a deep copy of the JSON, and disposing the session disposes
 * every socket it created.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.TeamsSDK.Media
{
    internal class LocalMediaSession : ILocalMediaSession
    {
        private readonly IMediaSocketFactory socketFactory;
        /// <summary>
        /// Modalities appear in the fixed order Audio, Video, VideoBasedScreenSharing, Data, and
        /// only those with a created socket are included. After a successful constructor this list
        /// is never empty.
        /// </summary>
        private readonly IReadOnlyList<Modality> modalities;
        /// <summary>
        /// The configuration is kept private and handed out only as deep copies through
        /// GetMediaConfiguration.
        /// </summary>
        private readonly JObject mediaConfiguration;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalMediaSession"/> class.
        /// This produces the call graph media session needed to be given to the platform when the call is established.
        /// </summary>
        /// <param name="mediaSessionId">The media session id. This is often the same as the call id, but in peer 2 peer calls when the bot is the one initiating it is different.</param>
        /// <param name="socketFactory">The socket factory used to create sockets and the media configuration JSON</param>
        /// <param name="audioSocketSettings">The audio socket settings.</param>
        /// <param name="videoSocketSettings">The video socket settings.</param>
        /// <param name="vbssSocketSettings">The vbss socket settings.</param>
        /// <param name="dataSocketSettings">The data socket settings.</param>
        public LocalMediaSession(
            Guid mediaSessionId,
            IMediaSocketFactory socketFactory,
            AudioSocketSettings audioSocketSettings,
            IEnumerable<VideoSocketSettings> videoSocketSettings,
            VideoSocketSettings vbssSocketSettings,
            DataSocketSettings dataSocketSettings)
        {
            // An empty Guid is rejected because the id becomes the CallId of every socket's
            // settings. The rejection is reported as ArgumentNullException.
            if (mediaSessionId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(mediaSessionId));
            }

            MediaSessionId = mediaSessionId;
            // The factory is checked before any socket is created, because every Create helper
            // below calls it.
            this.socketFactory = socketFactory ?? throw new ArgumentNullException(nameof(socketFactory));

            // MediaSessionId must already be set here because each helper copies it into CallId.
            // Each helper returns null for null settings, so any subset of modalities may be
            // requested.
            AudioSocket = CreateAudioSocket(audioSocketSettings);
            VideoSockets = CreateVideoSockets(videoSocketSettings);
            VbssSocket = CreateVideoSocket(vbssSocketSettings);
            DataSocket = CreateDataSocket(dataSocketSettings);

            // the Media Platform API docs indicate that media modalities are optional, but one should exist
            var mediaModalities = new List<Modality>();
            if (this.AudioSocket != null)
            {
                mediaModalities.Add(Modality.Audio);
            }

            // VideoSockets is null both when no video settings were given and when none produced a
            // socket. The null-conditional call compared with true treats that null as "no video".
            if (this.VideoSockets?.Any() == true)
            {
                mediaModalities.Add(Modality.Video);
            }

            if (this.VbssSocket != null)
            {
                mediaModalities.Add(Modality.VideoBasedScreenSharing);
            }

            if (this.DataSocket != null)
            {
                mediaModalities.Add(Modality.Data);
            }

            // This throws when every socket came back null, for example when all four settings
            // arguments were null.
            if (mediaModalities.Count == 0)
            {
                throw new ArgumentException("No sockets were created!");
            }

            this.modalities = mediaModalities;

            // The Media Configuration produced from the Media Platform API is used to tell the Calls Platform to start
            // using Media. This configuration is given to the platform when the call is established.
            try
            {
                this.mediaConfiguration = socketFactory.CreateMediaConfiguration(AudioSocket, VideoSockets, VbssSocket, DataSocket);
            }
            catch
            {
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="LocalMediaSession"/> class.
        /// </summary>
        ~LocalMediaSession()
        {
            // This finalizer runs only if Dispose() was never called, because Dispose() suppresses
            // finalization.
            this.Dispose(false);
        }

        /// <inheritdoc />
        public Guid MediaSessionId { get; }

        /// <summary>
        /// Gets the modalities enabled by this bot in a call.
        /// </summary>
        Modality[] IMediaSession.Modalities => this.modalities.ToArray();

        /// <summary>
        /// Gets the audio socket created for this call.
        /// </summary>
        public IAudioSocket AudioSocket { get; }
        /// <summary>
        /// Gets the video sockets created for this call.
        /// </summary>
        public IReadOnlyList<IVideoSocket> VideoSockets { get; }
        /// <summary>
        /// Gets the vbss socket created for this call.
        /// </summary>
        public IVideoSocket VbssSocket { get; }
        /// <summary>
        /// Gets the data socket created for this call.
        /// </summary>
        public IDataSocket DataSocket { get; }

        /// <summary>
        /// Disposes any objects instantiated for the call.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed only after the sockets are disposed, so a throwing
            // Dispose(true) leaves the finalizer in place.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Explains to the graph wrapper what media needs to be established and how and where to get it from.
        /// Get the Media Configuration from the Media Platform API object
        /// </summary>
        /// <returns>A copy of the media configuration.</returns>
        public JObject GetMediaConfiguration()
        {
            // Prevents de-serialized or unexpectedly changed object after it is passed to the Graph API
            return (JObject)this.mediaConfiguration.DeepClone();
        }

        /// <summary>
        /// Dispose override for Disposable pattern.
        /// </summary>
        /// <param name="disposing">Whether disposing is happening on this object directly rather than from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // A second or later call returns at once, so sockets are not disposed twice.
            if (this.disposed)
            {
                return;
            }

            // Because the flag is set in finally, the session counts as disposed even if one of
            // the socket Dispose calls throws.
            try
            {
                this.AudioSocket?.Dispose();

                if (this.VideoSockets != null)
                {
                    foreach (IVideoSocket videoSocket in this.VideoSockets)
                    {
                        // Entries are already non-null because CreateVideoSockets filters nulls
                        // out. The extra null check only guards the loop.
                        videoSocket?.Dispose();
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

        private IAudioSocket CreateAudioSocket(AudioSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            // The caller's settings object is changed in place, so reusing it for another session
            // overwrites this CallId.
            settings.CallId = MediaSessionId.ToString();

            return socketFactory.CreateAudioSocket(settings);
        }

        private IVideoSocket CreateVideoSocket(VideoSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            settings.CallId = MediaSessionId.ToString();

            return socketFactory.CreateVideoSocket(settings);
        }

        /// <summary>
        /// Each entry goes through CreateVideoSocket, and null entries give null sockets, which are
        /// dropped. For example, three settings with one null give a list of two. An empty or
        /// all-null sequence gives null instead of an empty list.
        /// </summary>
        private IReadOnlyList<IVideoSocket> CreateVideoSockets(IEnumerable<VideoSocketSettings> settings)
        {
            if (settings == null)
            {
                return null;
            }

            // Create video sockets
            var videoSockets = settings
                .Select(CreateVideoSocket)
                .Where(videoSocket => videoSocket != null)
                .ToList();

            // Returning null rather than an empty list lets the modality check and the media
            // configuration both treat this case as "no video".
            return videoSockets.Count >= 1 ? videoSockets : null;
        }

        private IDataSocket CreateDataSocket(DataSocketSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            settings.CallId = MediaSessionId.ToString();

            return socketFactory.CreateDataSocket(settings);
        }
    }
}
