using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Body of the transcription state update, shaped like <see cref="RecordingStateUpdateRequest"/>.
    /// </summary>
    [DataContract]
    public sealed class TranscriptionStateUpdateRequest
    {
        public TranscriptionStateUpdateRequest(bool isTranscribing)
        {
            IsTranscribing = isTranscribing;
        }

        [DataMember(Name = "state")]
        public bool IsTranscribing { get; private set; }
    }
}
