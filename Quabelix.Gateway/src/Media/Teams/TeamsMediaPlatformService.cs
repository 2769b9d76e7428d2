/*
 * Runs the media platform as an application service and stands in for it, passing session and
 * configuration requests on to the platform instance. InitAsync creates the platform through the
 * factory. Start and stop do nothing. Dispose returns the platform to the factory. Between
 * creation of this service and InitAsync, and after Dispose, both create methods throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using Quabelix.AppServices;
using Quabelix.TeamsSDK.Media;
using Quabelix.TeamsSDK.Media.Session;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Teams
{
    public class TeamsMediaPlatformService : ThreadSafeDisposable, IService, IMediaPlatform
    {
        private readonly IMediaPlatformFactory mediaPlatformFactory;
        private readonly MediaPlatformConfig mediaPlatformConfig;
        /// <summary>
        /// Null until InitAsync and null again after Dispose; the create methods use it to tell
        /// whether the service is running.
        /// </summary>
        private IDisposableMediaPlatform mediaPlatform;

        public string ServiceName { get; } = "Teams media platform service";

        public TeamsMediaPlatformService(TeamsMediaPlatformServiceConfig config, IMediaPlatformFactory mediaPlatformFactory)
        {
            mediaPlatformConfig     = config.MediaPlatformConfig;
            this.mediaPlatformFactory = mediaPlatformFactory;
        }

        public JObject CreateMediaConfiguration(IAudioSocket audioSocket,
                                                IList<IVideoSocket> videoSockets,
                                                IVideoSocket vbssSocket,
                                                IDataSocket dataSocket)
        {
            if (mediaPlatform is null)
            {
                throw new InvalidOperationException("Teams Media Platform service was not running");
            }

            return mediaPlatform.CreateMediaConfiguration(audioSocket,
                                                          videoSockets,
                                                          vbssSocket,
                                                          dataSocket);
        }

        public ILocalMediaSession CreateMediaSession(Guid mediaSessionId,
                                                     AudioSocketSettings audioSocketSettings,
                                                     IEnumerable<VideoSocketSettings> videoSocketSettings      = null,
                                                     VideoSocketSettings vbssSocketSettings                    = null,
                                                     DataSocketSettings dataSocketSettings                     = null)
        {
            if (mediaPlatform is null)
            {
                throw new InvalidOperationException("Teams Media Platform service was not running");
            }

            return mediaPlatform.CreateMediaSession(mediaSessionId,
                                                    audioSocketSettings,
                                                    videoSocketSettings,
                                                    vbssSocketSettings,
                                                    dataSocketSettings);
        }

        /// <summary>
        /// Must complete before any call to CreateMediaConfiguration or CreateMediaSession.
        /// </summary>
        public Task InitAsync()
        {
            mediaPlatform = mediaPlatformFactory.Create(mediaPlatformConfig);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The platform lives from InitAsync until Dispose, so start and stop have nothing to do.
        /// </summary>
        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        protected override void Dispose(bool disposing)
        {
            if (!(mediaPlatform is null))
            {
                // The platform goes back through the factory's Release rather than being disposed
                // here. Setting the field to null makes a second Dispose skip this step and makes
                // later create calls throw.
                mediaPlatformFactory.Release(mediaPlatform);
                mediaPlatform = null;
            }
        }
    }
}
