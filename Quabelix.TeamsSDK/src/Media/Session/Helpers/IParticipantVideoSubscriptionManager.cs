using System.Collections.Immutable;
using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Helpers
{
    /// <summary>
    /// Keeps each video receive stream subscribed to a participant's video while the participant's
    /// video source changes.
    /// </summary>
    /// <typeparam name="TParticipantId">The type of the participant identifier.</typeparam>
    public interface IParticipantVideoSubscriptionManager<TParticipantId>
    {
        void SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution, TParticipantId participantId);

        void UnsubscribeFromVideoStream(int recvStreamIdx);

        void UpdateParticipantVideoMsiMap(IImmutableDictionary<TParticipantId, uint> participantVideoMsiMap);
    }
}
