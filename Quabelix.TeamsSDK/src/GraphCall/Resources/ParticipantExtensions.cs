/*
 * Derives identity and media facts from any IParticipant: the primary identity and its id string,
 * a guest check, streams filtered by modality and direction, and send or share flags built on
 * those filters.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using Quabelix.TeamsSDK.Graph.Call.Resources.Internal;
    using System.Globalization;
    using System.Linq;
    using Microsoft.Graph;
    using Quabelix.Util;
    using MSGraph = Microsoft.Graph;

    public static class ParticipantExtensions
    {
        /// <summary>
        /// Primary means first in Identities; for participants converted from Graph this follows
        /// the user-first order of IdentitySetHelper.
        /// </summary>
        public static Identity GetPrimaryIdentity(this IParticipant participant)
        {
            return participant.Identities.FirstOrDefault();
        }

        /// <summary>
        /// Yields type:id, where the type is the EnumMember value (empty when that value is null).
        /// With no identities it yields unknown plus the participant id, so participant p1 gives
        /// unknown:p1.
        /// </summary>
        public static string GetPrimaryIdentityId(this IParticipant participant)
        {
            var identity = participant.GetPrimaryIdentity();
            if (identity != null)
            {
                var identityTypeString = identity.Type.GetStringRepresentation();
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", identityTypeString, identity.Id);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, "unknown:{0}", participant.Id);
            }
        }

        public static bool IsGuest(this IParticipant participant)
        {
            return participant.Identities.Any(x => x.Type == IdentityType.Guest);
        }

        public static System.Collections.Generic.IEnumerable<MediaStream> GetAudioStreams(this IParticipant participant)
        {
            return participant.MediaStreams.Where(x => x.MediaType == MSGraph.Modality.Audio);
        }

        public static System.Collections.Generic.IEnumerable<MediaStream> GetVideoStreams(this IParticipant participant)
        {
            return participant.MediaStreams.Where(x => x.MediaType == MSGraph.Modality.Video);
        }

        public static System.Collections.Generic.IEnumerable<MediaStream> GetVbssStreams(this IParticipant participant)
        {
            return participant.MediaStreams.Where(x => x.MediaType == MSGraph.Modality.VideoBasedScreenSharing);
        }

        public static MediaStream GetSendAudioStream(this IParticipant participant)
        {
            // Either SendOnly or SendReceive counts as sending, and the first matching audio
            // stream wins; the video variant below works the same way.
            return participant.GetAudioStreams().FirstOrDefault(x => x.Direction == MSGraph.MediaDirection.SendOnly || x.Direction == MSGraph.MediaDirection.SendReceive);
        }

        public static MediaStream GetSendVideoStream(this IParticipant participant)
        {
            return participant.GetVideoStreams().FirstOrDefault(x => x.Direction == MSGraph.MediaDirection.SendOnly || x.Direction == MSGraph.MediaDirection.SendReceive);
        }

        public static MediaStream GetSendVbssStream(this IParticipant participant)
        {
            // Screen sharing counts only SendOnly, and SingleOrDefault throws
            // InvalidOperationException if two streams match. FromMicrosoftGraphParticipant
            // rejects more than one VBSS stream, but a Participant built with the public
            // constructor can hold two.
            return participant.GetVbssStreams().SingleOrDefault(x => x.Direction == MSGraph.MediaDirection.SendOnly);
        }

        public static bool IsSendingAudio(this IParticipant participant) => participant.GetSendAudioStream() != null;

        public static bool IsSendingVideo(this IParticipant participant) => participant.GetSendVideoStream() != null;

        public static bool IsSharingPresentation(this IParticipant participant) => participant.GetSendVbssStream() != null;

        /// <summary>
        /// Requires recording info to be present and every audio, video and screen-sharing stream
        /// to be ReceiveOnly. Other modalities are ignored, and a participant with none of these
        /// streams passes because All is true on an empty sequence.
        /// </summary>
        public static bool IsRecordingService(this IParticipant participant) 
        {
            if (participant.RecordingInfo == null)
            {
                return false;
            }

            return participant
                .MediaStreams
                .Where(x => x.MediaType == MSGraph.Modality.Audio || x.MediaType == MSGraph.Modality.Video || x.MediaType == MSGraph.Modality.VideoBasedScreenSharing)
                .All(x => x.Direction == MSGraph.MediaDirection.ReceiveOnly);
        }
    }
}
