/*
 * Keeps receive-stream subscriptions in step with requests. The presentation (vbss) subscription
 * is handled here through its control. It records the subscribed source so an unsubscribe is sent
 * only when one is active. Per-stream video requests are range-checked and turned into a
 * resolution from the requested maximum height. They are then passed to abstract members that a
 * subclass implements, as is the participant MSI map update.
 */
using System;
using System.Collections.Immutable;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
    public abstract class TeamsSubscriptionManager : ISubscriptionManager
    {
        private readonly IVideoReceiveStreamSubscriptionControl vbssSubscriptionControl;
        private readonly ILogger logger;
        private readonly int numVideoRecvSockets;

        /// <summary>
        /// The source id of the current vbss subscription, or null when none is active or the last
        /// subscribe returned false.
        /// </summary>
        private uint? vbssRecvSocketSubscription = null;

        protected TeamsSubscriptionManager(int numVideoRecvSockets,
            IVideoReceiveStreamSubscriptionControl vbssSubscriptionControl,
            ILogger logger)
        {
            this.numVideoRecvSockets = numVideoRecvSockets;
            this.vbssSubscriptionControl = vbssSubscriptionControl ?? throw new ArgumentNullException(nameof(vbssSubscriptionControl));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A value subscribes at 1080p, replacing any earlier source without unsubscribing first.
        /// Null unsubscribes only when a subscription is recorded, so repeated nulls make a single
        /// unsubscribe call.
        /// </summary>
        public void UpdateVbssStreamSubscription(uint? vbssMsi = null)
        {
            if (vbssMsi.HasValue)
            {
                vbssRecvSocketSubscription = vbssMsi;
                var subscribed = vbssSubscriptionControl.SubscribeToVideoStream(
                    Microsoft.Skype.Bots.Media.VideoResolution.HD1080p, vbssMsi.Value);

                if (!subscribed)
                    vbssRecvSocketSubscription = null;
            }
            else
            {
                if (vbssRecvSocketSubscription.HasValue)
                {
                    vbssSubscriptionControl.UnsubscribeFromVideoStream();
                    vbssRecvSocketSubscription = null;
                }
            }
        }

        public void UpdateVideoStreamSubscriptions(
            SubscriberData subscriber)
        {
            // Valid indices are 0..numVideoRecvSockets-1. With 4 sockets, an index of 4 or -1 is
            // logged and ignored.
            if (subscriber.StreamIdx < 0 ||
                subscriber.StreamIdx >= numVideoRecvSockets)
            {
                logger.Warn()
                    .Message("Got VSR for out-of-range stream index")
                    .Add("StreamIdx", subscriber.StreamIdx)
                    .Add("NumVideoRecvSockets", numVideoRecvSockets)
                    .Write();
                return;
            }

            if (subscriber.VsrEntry != null)
            {
                var videoResolutionToSubscribe =
                    Microsoft.Skype.Bots.Media.VideoResolution.QVGA;

                // Heights of 1080 and up map to HD1080p, 720 to 1079 map to HD720p, and anything
                // lower stays QVGA. For example, a MaxHeight of 900 gives HD720p.
                if (subscriber.VsrEntry.MaxHeight >= 1080)
                {
                    videoResolutionToSubscribe =
                        Microsoft.Skype.Bots.Media.VideoResolution.HD1080p;
                }
                else if (subscriber.VsrEntry.MaxHeight >= 720)
                {
                    videoResolutionToSubscribe =
                        Microsoft.Skype.Bots.Media.VideoResolution.HD720p;
                }

                SubscribeToVideoStream(
                    subscriber.StreamIdx,
                    videoResolutionToSubscribe,
                    subscriber.Tag);
            }
            else
            {
                // A missing VSR entry for a valid index drops the subscription for that stream.
                UnsubscribeFromVideoStream(subscriber.StreamIdx);
            }
        }

        public void UpdateParticipantVideoMsiMap(
            IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap)
        {
            UpdateParticipantVideoMsiMapInternal(tagToMsiMap);
        }

        protected abstract void SubscribeToVideoStream(
            int recvStreamIdx,
            Microsoft.Skype.Bots.Media.VideoResolution videoResolution,
            PexTag participantId);

        protected abstract void UnsubscribeFromVideoStream(int recvStreamIdx);

        protected abstract void UpdateParticipantVideoMsiMapInternal(
            IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap);
    }
}
