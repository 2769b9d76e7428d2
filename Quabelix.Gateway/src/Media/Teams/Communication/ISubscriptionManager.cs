using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.Teams.Communication
{
    /// <summary>
    /// Holds a conference's stream subscriptions; callers describe the desired state and the
    /// implementation works out the changes.
    /// </summary>
    public interface ISubscriptionManager
    {
        /// <summary>
        /// Updates the VBSS subscription for this conference
        /// </summary>
        /// <param name="vbssMsi">
        /// The VBSS screenshare msi or null if there is no presentation happening.
        /// </param>
        void UpdateVbssStreamSubscription(uint? vbssMsi = null);

        /// <summary>
        /// Updates the video subscriptions for this conference; it does NOT perform re-subscription.
        /// Subscribes to the delta between the previous and new stream requests.
        /// </summary>
        /// <param name="subscriber">
        /// The subscriber object representing the "view" of the conference.
        /// </param>
        void UpdateVideoStreamSubscriptions(SubscriberData subscriber);

        /// <summary>
        /// Determines new subscription requests: maps specific participants MSIs to their node IDs.
        /// The results are used to modify actual stream subscriptions.
        /// It has to refresh the high/low number of streams when the layout has been updated.
        /// </summary>
        /// <param name="tagToMsiMap">
        /// The new map: node ID -> participant MSI.
        /// </param>
        void UpdateParticipantVideoMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap);
    }
}
