using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class AckData
    {
        /// <summary>
        /// The private constructor is used only by the deserialiser; the setters are private so
        /// instances stay read-only after parsing.
        /// </summary>
        private AckData()
        {
        }

        [DataMember(Name = "participant_uuid")]
        public string ParticipantUuid { get; private set; }
    }
}
