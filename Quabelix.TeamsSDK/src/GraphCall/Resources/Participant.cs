/*
 * Immutable snapshot of a call participant, built either from explicit values or by copying any
 * IParticipant. FromMicrosoftGraphParticipant converts a Graph participant through
 * InternalGraphParticipantHelper.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using Quabelix.TeamsSDK.Graph.Call.Resources.Internal;
    using System.Collections.Immutable;
    using System.Linq;
    using MSGraph = Microsoft.Graph;

    public sealed class Participant : IParticipant
    {
        /// <summary>
        /// This constructor leaves RecordingInfo null.
        /// </summary>
        public Participant(string id, string displayName, IImmutableList<Identity> identities, IImmutableList<MediaStream> mediaStreams, bool isMuted, bool isInLobby)
        {
            Id = id;
            DisplayName = displayName;
            Identities = identities;
            MediaStreams = mediaStreams;
            IsMuted = isMuted;
            IsInLobby = isInLobby;
        }

        /// <summary>
        /// Each helper property is read once here, so the copy can throw ParticipantException from
        /// DisplayName, and the identity and stream lists are built at this point.
        /// </summary>
        internal Participant(IParticipant participant)
        {
            Id = participant.Id;
            DisplayName = participant.DisplayName;
            Identities = participant.Identities;
            MediaStreams = participant.MediaStreams;
            IsMuted = participant.IsMuted;
            IsInLobby = participant.IsInLobby;
            RecordingInfo = participant.RecordingInfo;
        }

        public string Id { get; }

        public string DisplayName { get; }

        public IImmutableList<Identity> Identities { get; }

        public IImmutableList<MediaStream> MediaStreams { get; }

        public bool IsMuted { get; }
        public bool IsInLobby { get; }
        public RecordingInfo RecordingInfo { get; }

        public static Participant FromMicrosoftGraphParticipant(MSGraph.Participant participant)
        {
            if (participant == null)
            {
                return null;
            }
            var participantHelper = new InternalGraphParticipantHelper(participant);
            // A participant with more than one screen-sharing stream is rejected with null, as
            // null input is; two VBSS streams, for example, give null.
            if (participantHelper.GetVbssStreams().Count() > 1)
            {
                return null;
            }
            return new Participant(participantHelper);
        }
    }
}
