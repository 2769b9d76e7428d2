using Quabelix.TeamsSDK.Media.Session.Streams;
using Microsoft.Skype.Bots.Media;
using System;
using System.Collections.Immutable;

namespace Quabelix.TeamsSDK.Media.Session.Helpers
{
    /// <summary>
    /// Helper class for subscribing/unsubscribing from video streams.
    /// </summary>
    /// <typeparam name="TParticipantId">The type of the participant identifier.</typeparam>
    public class ParticipantVideoSubscriptionManager<TParticipantId> : IParticipantVideoSubscriptionManager<TParticipantId>
    {
        private readonly object videoSubscriptionLock;
        private readonly IMulticastVideoReceiveStreamsSubscriptionControl subscriptionControl;
        private readonly VideoReceiveStreamSubscriptionData?[] videoRecvStreamSubscriptions;

        private IImmutableDictionary<TParticipantId, uint> participantVideoMsiMap;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParticipantVideoSubscriptionManager{TParticipantId}"/> class.
        /// </summary>
        /// <param name="numVideoReceiveStreams">The number of video receive streams.</param>
        /// <param name="subscriptionControl">The video receive streams subscription control.</param>
        public ParticipantVideoSubscriptionManager(
            int numVideoReceiveStreams,
            IMulticastVideoReceiveStreamsSubscriptionControl subscriptionControl)
        {
            videoSubscriptionLock = new object();

            participantVideoMsiMap = ImmutableDictionary<TParticipantId, uint>.Empty;
            this.subscriptionControl = subscriptionControl ?? throw new ArgumentNullException(nameof(subscriptionControl));
            videoRecvStreamSubscriptions = new VideoReceiveStreamSubscriptionData?[numVideoReceiveStreams];
        }

        private int NumVideoRecvStreams => videoRecvStreamSubscriptions.Length;

        /// <inheritdoc/>
        public void SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution, TParticipantId participantId)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            lock (videoSubscriptionLock)
            {
                SubscribeToVideoStreamUnlocked(recvStreamIdx, videoResolution, participantId);
            }
        }

        /// <inheritdoc/>
        public void UnsubscribeFromVideoStream(int recvStreamIdx)
        {
            ThrowIfRecvStreamIndexNotInRange(recvStreamIdx);

            lock (videoSubscriptionLock)
            {
                videoRecvStreamSubscriptions[recvStreamIdx] = default;

                subscriptionControl.UnsubscribeFromVideoStream(recvStreamIdx);
            }
        }

        /// <inheritdoc/>
        public void UpdateParticipantVideoMsiMap(IImmutableDictionary<TParticipantId, uint> participantVideoMsiMap)
        {
            lock (videoSubscriptionLock)
            {
                this.participantVideoMsiMap = participantVideoMsiMap;

                for (var recvStreamIdx = 0; recvStreamIdx < videoRecvStreamSubscriptions.Length; recvStreamIdx++)
                {
                    var subscriptionData = videoRecvStreamSubscriptions[recvStreamIdx];

                    if (subscriptionData != null)
                    {
                        var msi = subscriptionData.Msi;

                        var newMsi = GetVideoMsiFromParticipantId(subscriptionData.ParticipantId);

                        if (newMsi != msi)
                        {
                            SubscribeToVideoStreamUnlocked(recvStreamIdx, subscriptionData.VideoResolution, subscriptionData.ParticipantId);
                        }
                    }
                }
            }
        }

        private void ThrowIfRecvStreamIndexNotInRange(int recvStreamIdx)
        {
            if (recvStreamIdx < 0 || recvStreamIdx >= NumVideoRecvStreams)
            {
                throw new ArgumentOutOfRangeException(nameof(recvStreamIdx), recvStreamIdx, "Receive stream index out of range");
            }
        }

        private void SubscribeToVideoStreamUnlocked(int recvStreamIdx, VideoResolution videoResolution, TParticipantId participantId)
        {
            var msi = GetVideoMsiFromParticipantId(participantId);

            // Update subscription data
            videoRecvStreamSubscriptions[recvStreamIdx] = new VideoReceiveStreamSubscriptionData(videoResolution, participantId, msi);

            if (msi != null)
            {
                var success = subscriptionControl.SubscribeToVideoStream(recvStreamIdx, videoResolution, msi.Value);

                // Remove subscription data if the subscription was unsuccessful.
                if (!success)
                {
                    videoRecvStreamSubscriptions[recvStreamIdx] = new VideoReceiveStreamSubscriptionData(videoResolution, participantId, default);
                }
            }
        }

        private uint? GetVideoMsiFromParticipantId(TParticipantId participantId)
        {
            return participantVideoMsiMap.TryGetValue(participantId, out var msi) ? msi : (uint?)null;
        }

        /// <summary>
        /// Data for an active video receive stream subscription.
        /// </summary>
        private class VideoReceiveStreamSubscriptionData
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="VideoReceiveStreamSubscriptionData"/> class.
            /// </summary>
            /// <param name="videoResolution">The video resolution.</param>
            /// <param name="participantId">The participant identifier.</param>
            /// <param name="msi">The video MSI, or <c>null</c> if the MSI could not be resolved based on the participant ID.</param>
            public VideoReceiveStreamSubscriptionData(VideoResolution videoResolution, TParticipantId participantId, uint? msi)
            {
                VideoResolution = videoResolution;
                ParticipantId = participantId;
                Msi = msi;
            }

            /// <summary>
            /// Gets the video resolution.
            /// </summary>
            public VideoResolution VideoResolution { get; }

            /// <summary>
            /// Gets the participant identifier.
            /// </summary>
            public TParticipantId ParticipantId { get; }

            /// <summary>
            /// Gets the video MSI, or <c>null</c> if the MSI could not be resolved based on the participant ID.
            /// </summary>
            public uint? Msi { get; }
        }
    }
}
