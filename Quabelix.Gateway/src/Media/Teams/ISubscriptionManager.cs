/*
 * Updates stream subscriptions: VBSS by an optional MSI that defaults to null, video per
 * subscriber, and the participant tag-to-MSI map.
 */
using System.Collections.Immutable;

using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
    public interface ISubscriptionManager
    {
        void UpdateVbssStreamSubscription(uint? vbssMsi = null);
        void UpdateVideoStreamSubscriptions(SubscriberData subscriber);
        void UpdateParticipantVideoMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap);
    }
}
