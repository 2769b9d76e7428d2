/*
 * Creates one local media session from configuration, with an audio socket, one or more video
 * sockets and a screen-share socket, and then wraps those sockets in receive and send stream
 * objects. The constructor builds the socket settings first, asks the platform for the session,
 * and only then pairs the streams, because the pairs read the session's sockets. Video socket 0
 * always sends. Receiving uses the other video sockets, or socket 0 itself when it is the only
 * one. Callers reach the streams through interface-typed properties, and Dispose tears the streams
 * down before the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using Quabelix.Logging;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Media;
using Quabelix.TeamsSDK.Media.Session;
using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
    public sealed class TeamsCommunicationManager : ICommunicationManager
    {
        private readonly CommunicationConfiguration configuration;
        private readonly ILocalMediaSession localMediaSession;
        private readonly ILogger logger;

        private readonly AudioSocketReceiver audioReceiver;
        private readonly AudioSocketSender audioSender;

        private readonly MulticastVideoSocketReceiver videoReceiver;
        private readonly H264SimulcastVideoSocketSender videoSender;

        private readonly VideoSocketReceiver vbssReceiver;
        private readonly H264SimulcastVideoSocketSender vbssSender;

        public TeamsCommunicationManager(IMediaPlatform mediaPlatform, CommunicationConfiguration configuration, ILogger logger)
        {
            // Both arguments are checked before anything reads configuration, because the
            // socket-settings helpers called below depend on it.
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            if (mediaPlatform == null)
            {
                throw new ArgumentNullException(nameof(mediaPlatform));
            }

            // No data socket settings are passed, so the session has no data socket.
            localMediaSession = mediaPlatform.CreateMediaSession(configuration.MediaSessionId,
                                                                 GetAudioSocketSettings(),
                                                                 GetVideoSocketSettings(),
                                                                 GetVbssSocketSettings(),
                                                                 null
                                                                );

            // The descriptor is read once the session exists. The stream pairs that follow are
            // built from the session's sockets, so they must come after CreateMediaSession.
            MediaSession = localMediaSession.GetMediaSessionDescriptor();

            (videoReceiver, videoSender) = GetVideoPair();
            (vbssReceiver, vbssSender)   = GetVbssPair();
            (audioReceiver, audioSender) = GetAudioPair();
        }

        /// <summary>
        /// The properties expose the same private stream objects under different interfaces. For
        /// example, the video receiver serves both as the receive streams and as the subscription
        /// control.
        /// </summary>
        public IMediaSession                          MediaSession { get; }
        public IH264MulticastVideoReceiveStreams      VideoReceiver { get => videoReceiver; }
        public IH264SimulcastVideoSendStreams         VideoSender { get => videoSender; }
        public IMulticastVideoReceiveStreamsSubscriptionControl VideoSubscriptionControl { get => videoReceiver; }
        public IH264VideoReceiveStream               VbssReceiver { get => vbssReceiver; }
        public IH264SimulcastVideoSendStreams         VbssSender { get => vbssSender; }
        public IVideoReceiveStreamSubscriptionControl VbssSubscriptionControl { get => vbssReceiver; }
        public IAudioReceiveStream AudioReceiver { get => audioReceiver; }
        public IAudioSendStream     AudioSender { get => audioSender; }

        /// <summary>
        /// The video and screen-share streams are disposed before the session they were built from.
        /// </summary>
        public void Dispose()
        {
            videoReceiver.Dispose();
            videoSender.Dispose();
            vbssReceiver.Dispose();
            vbssSender.Dispose();
            localMediaSession.Dispose();
        }

        private AudioSocketSettings GetAudioSocketSettings()
        {
            // A single audio socket that both sends and receives 16 kHz PCM.
            return new AudioSocketSettings
            {
                StreamDirections     = StreamDirection.Sendrecv,
                SupportedAudioFormat = AudioFormat.Pcm16K,
            };
        }

        private List<VideoSocketSettings> GetVideoSocketSettings()
        {
            // Only this first socket sends, so it alone carries the send formats and the
            // send-stream limit from configuration.
            var videoSocketSettings = new List<VideoSocketSettings>
            {
                new VideoSocketSettings
                {
                    StreamDirections          = StreamDirection.Sendrecv,
                    ReceiveColorFormat        = VideoColorFormat.H264,
                    SupportedSendVideoFormats = configuration.SupportedSendVideoFormats,
                    MaxConcurrentSendStreams  = (uint)configuration.MaxNumVideoSendStreams,
                },
            };

            // For example, with UseSingleVideoSocket false and NumVideoRecvSockets 3, the list
            // holds 4 sockets: index 0 sends and receives, and indexes 1 to 3 only receive. With
            // it true, only socket 0 exists.
            if (!configuration.UseSingleVideoSocket)
            {
                for (var i = 0; i < configuration.NumVideoRecvSockets; i++)
                {
                    videoSocketSettings.Add(new VideoSocketSettings
                    {
                        StreamDirections   = StreamDirection.Recvonly,
                        ReceiveColorFormat = VideoColorFormat.H264,
                    });
                }
            }

            return videoSocketSettings;
        }

        private VideoSocketSettings GetVbssSocketSettings()
        {
            // The screen-share socket uses the configured presentation formats and presentation
            // send-stream limit.
            return new VideoSocketSettings
            {
                StreamDirections          = StreamDirection.Sendrecv,
                ReceiveColorFormat        = VideoColorFormat.H264,
                MediaType                 = MediaType.Vbss,
                SupportedSendVideoFormats = configuration.SupportedSendVbssFormats,
                MaxConcurrentSendStreams  = (uint)configuration.MaxNumPresentationSendStreams,
            };
        }

        private (MulticastVideoSocketReceiver videoReceiver, H264SimulcastVideoSocketSender videoSender)
                                        GetVideoPair()
        {
            IList<IVideoSocket> additionalReceivers;
            // With one socket, the same socket both sends and receives. With zero sockets, Single
            // throws InvalidOperationException.
            if (localMediaSession.VideoSockets.Count <= 1)
            {
                additionalReceivers = new List<IVideoSocket>
                {
                    localMediaSession.VideoSockets.Single()
                };
            }
            else
            {
                // Socket 0 is left for sending. For example, 4 sockets give receivers at indexes
                // 1, 2 and 3.
                additionalReceivers = localMediaSession.VideoSockets.Skip(1).ToList();
            }

            var videoReceiver = new MulticastVideoSocketReceiver(additionalReceivers,
                                                                 logger);

            // The sender always takes index 0, which matches the one send/receive entry that
            // GetVideoSocketSettings puts first.
            var videoSender = new H264SimulcastVideoSocketSender(localMediaSession.VideoSockets[0],
                                                            configuration.SupportedSendVideoFormats,
                                                            configuration.MaxNumVideoSendStreams,
                                                            logger);
            return (videoReceiver, videoSender);
        }

        private (VideoSocketReceiver vbssReceiver, H264SimulcastVideoSocketSender vbssSender)
                                        GetVbssPair()
        {
            // The screen-share receiver and sender share the same socket.
            var vbssReceiver = new VideoSocketReceiver(localMediaSession.VbssSocket, logger);

            var videoSender = new H264SimulcastVideoSocketSender(localMediaSession.VbssSocket,
                                                            configuration.SupportedSendVbssFormats,
                                                            configuration.MaxNumPresentationSendStreams,
                                                            logger);
            return (vbssReceiver, videoSender);
        }

        private (AudioSocketReceiver receiver, AudioSocketSender sender) GetAudioPair()
        {
            // Audio receive and send also share one socket.
            var audioReceiver = new AudioSocketReceiver(localMediaSession.AudioSocket);
            var audioSender = new AudioSocketSender(localMediaSession.AudioSocket, logger);
            return (audioReceiver, audioSender);
        }
    }
}
