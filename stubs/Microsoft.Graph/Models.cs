// Stand-in for the Graph SDK's resource models (namespace Microsoft.Graph, the SDK generation before
// 4.x): only the types and properties the project reads or writes. JSON names are the camelCase
// property names; AdditionalData holds members a type does not declare.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }
    }

    public class User : Entity
    {
        public string DisplayName { get; set; }

        public string Mail { get; set; }
    }

    public class OnlineMeeting : Entity
    {
        public string Subject { get; set; }

        public string VideoTeleconferenceId { get; set; }

        public ChatInfo ChatInfo { get; set; }

        public MeetingParticipants Participants { get; set; }
    }

    public class ChatInfo
    {
        public string ThreadId { get; set; }

        public string MessageId { get; set; }

        public string ReplyChainMessageId { get; set; }
    }

    public class MeetingParticipants
    {
        public MeetingParticipantInfo Organizer { get; set; }
    }

    public class MeetingParticipantInfo
    {
        public IdentitySet Identity { get; set; }
    }

    public class MeetingInfo
    {
    }

    public class OrganizerMeetingInfo : MeetingInfo
    {
        public IdentitySet Organizer { get; set; }
    }

    public class IdentitySet
    {
        public Identity User { get; set; }

        public Identity Application { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class Identity
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class Call : Entity
    {
        public string TenantId { get; set; }

        public string Subject { get; set; }

        public ChatInfo ChatInfo { get; set; }

        public MeetingInfo MeetingInfo { get; set; }

        public ParticipantInfo Source { get; set; }

        public IEnumerable<InvitationParticipantInfo> Targets { get; set; }

        public CallState? State { get; set; }

        public CallDirection? Direction { get; set; }

        public ResultInfo ResultInfo { get; set; }

        public string MyParticipantId { get; set; }

        public string CallChainId { get; set; }

        public CallTranscriptionInfo Transcription { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class ParticipantInfo
    {
        public IdentitySet Identity { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class InvitationParticipantInfo
    {
        public IdentitySet Identity { get; set; }
    }

    public class Participant : Entity
    {
        public ParticipantInfo Info { get; set; }

        public IEnumerable<MediaStream> MediaStreams { get; set; }

        public bool? IsMuted { get; set; }

        public bool? IsInLobby { get; set; }

        public RecordingInfo RecordingInfo { get; set; }
    }

    public class MediaStream
    {
        public Modality? MediaType { get; set; }

        public string Label { get; set; }

        public string SourceId { get; set; }

        public MediaDirection? Direction { get; set; }

        public bool? ServerMuted { get; set; }
    }

    public class RecordingInfo
    {
        public IdentitySet Initiator { get; set; }

        public RecordingStatus? RecordingStatus { get; set; }
    }

    public class ResultInfo
    {
        public int? Code { get; set; }

        public int? Subcode { get; set; }

        public string Message { get; set; }
    }

    public class CallTranscriptionInfo
    {
        public CallTranscriptionState? State { get; set; }
    }

    /// <summary>
    /// The SDK's enumeration also has states such as incoming, hold and terminating. A name not
    /// listed here fails to parse through the string enum converter.
    /// </summary>
    public enum CallState
    {
        Establishing,
        Established,
        Terminated,
    }

    /// <summary>
    /// Incoming is missing here, although the SDK defines it too.
    /// </summary>
    public enum CallDirection
    {
        Outgoing,
    }

    public enum CallTranscriptionState
    {
        Inactive,
        Active,
    }

    public enum MediaDirection
    {
        SendOnly,
        ReceiveOnly,
        SendReceive,
    }

    public enum RecordingStatus
    {
        NotRecording,
        Recording,
    }

    public enum ScreenSharingRole
    {
        Viewer,
        Sharer,
    }
}
