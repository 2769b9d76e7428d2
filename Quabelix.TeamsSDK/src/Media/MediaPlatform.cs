/*
 * Starts the process-wide bot media engine from a MediaPlatformConfig and acts as the factory for
 * media sessions and their media configuration. Construction turns the config into engine
 * settings, starts the engine through the injected ISkypeBotMediaPlatform, then sets up the socket
 * factory; disposal shuts the engine down. A static counter allows only one live instance per
 * process. Failures while building a media configuration are dumped and rethrown as
 * CreateMediaConfigurationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using Quabelix.CrashReport;
using Quabelix.TeamsSDK.Media.Internal;
using Quabelix.TeamsSDK.Media.Session;
using Quabelix.Util;

namespace Quabelix.TeamsSDK.Media
{
    public class MediaPlatform : ThreadSafeDisposable, IDisposableMediaPlatform
    {
        /// <summary>
        /// Counts live instances across the process; the constructor increments it and Dispose
        /// decrements it.
        /// </summary>
        private static volatile int referenceCount;

        private readonly IExceptionDumper exceptionDumper;

        private readonly ISkypeBotMediaPlatform skypeBotMediaPlatform;
        private readonly IMediaSocketFactory mediaSocketFactory;
        private readonly bool initialized;

        public MediaPlatform(
            [NotNull] MediaPlatformConfig config,
            IExceptionDumper exceptionDumper,
            ISkypeBotMediaPlatform skypeBotMediaPlatform,
            IMediaSocketFactory mediaSocketFactory = null)
        {
            // The first instance moves the count from 0 to 1 and proceeds; a second one created
            // before the first is disposed sees 2 and throws.
            if (Interlocked.Increment(ref referenceCount) != 1)
            {
                Interlocked.Decrement(ref referenceCount);
                GC.SuppressFinalize(this);
                throw new InvalidOperationException("Media platform is already initialized!");
            }

            // The app ID becomes its string form, and the config's port bounds are cast to uint
            // for the engine's media port range.
            var platformSettings = new MediaPlatformSettings
            {
                ApplicationId = config.AppId.ToString(),
                MediaPlatformInstanceSettings = new MediaPlatformInstanceSettings
                {
                    ServiceFqdn = config.ServiceFqdn,
                    CertificateThumbprint = config.CertificateThumbprint,
                    InstanceInternalPort = config.MediaProcessorInternalPort,
                    InstancePublicPort = config.MediaProcessorPublicPort,
                    InstancePublicIPAddress = config.MediaPublicIpAddress,
                    MediaPortRange = new PortRange((uint)config.MediaPortMin, (uint)config.MediaPortMax)
                }
            };

            this.skypeBotMediaPlatform = skypeBotMediaPlatform;

            // Initialize Media platform. This should be done first since all other
            // Media objects are dependent on it.
            try
            {
                skypeBotMediaPlatform.Initialize(platformSettings);
            }
            catch
            {
                Interlocked.Decrement(ref referenceCount);
                GC.SuppressFinalize(this);
                throw;
            }

            // Set only after Initialize returns, so Dispose calls Shutdown only for an engine that
            // was started.
            this.initialized = true;

            this.exceptionDumper = exceptionDumper;
            // When no factory is injected, the default socket factory is built around this
            // instance.
            this.mediaSocketFactory = mediaSocketFactory ?? new MediaSocketFactory(this);
        }

        public JObject CreateMediaConfiguration(
            IAudioSocket audioSocket,
            IList<IVideoSocket> videoSockets,
            IVideoSocket vbssSocket,
            IDataSocket dataSocket)
        {
            try
            {
                return this.skypeBotMediaPlatform.CreateMediaConfiguration(audioSocket, videoSockets, vbssSocket, dataSocket);
            }
            catch (Exception e) when (e is InvalidOperationException
                                      || e is SkypeMediaException)
            {
                this.exceptionDumper.DumpException("Creating Media Configuration failed.", e);
                throw new CreateMediaConfigurationException("Creating Media Configuration failed.", e);
            }
        }

        /// <summary>Creates a new media session.</summary>
        /// <param name="mediaSessionId">The media session ID.</param>
        /// <param name="audioSocketSettings">Audio socket settings.</param>
        /// <param name="videoSocketSettings">Video senders socket settings.</param>
        /// <param name="vbssSocketSettings">VBSS socket settings.</param>
        /// <param name="dataSocketSettings">Data socket settings.</param>
        /// <returns>A new media session.</returns>
        public ILocalMediaSession CreateMediaSession(
            Guid mediaSessionId,
            AudioSocketSettings audioSocketSettings,
            [CanBeNull] IEnumerable<VideoSocketSettings> videoSocketSettings = null,
            [CanBeNull] VideoSocketSettings vbssSocketSettings = null,
            [CanBeNull] DataSocketSettings dataSocketSettings = null)
        {
            // An empty GUID is rejected as missing; every other check, including that at least one
            // socket is created, is left to LocalMediaSession.
            if (mediaSessionId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(mediaSessionId));
            }

            return new LocalMediaSession(
                mediaSessionId,
                this.mediaSocketFactory,
                audioSocketSettings,
                videoSocketSettings,
                vbssSocketSettings,
                dataSocketSettings);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (this.initialized)
                {
                    this.skypeBotMediaPlatform.Shutdown();
                }
            }
            finally
            {
                // Decremented in finally so a new MediaPlatform can be constructed afterwards even
                // if Shutdown threw.
                Interlocked.Decrement(ref referenceCount);
            }
        }
    }
}
